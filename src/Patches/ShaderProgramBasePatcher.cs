/*
 * Patches ShaderProgramBase.Use so the mod can set fog-and-light uniforms on programs that include
 * fogandlight.fsh. The transpiler looks for the sequence ldstr "fogandlight.fsh",
 * HashSet<string>.Contains, brfalse. It then appends ldarg.0 and a call to UseFogAndLightCallsite,
 * which raises the mod's event with the program.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using RenriLia.RenriLia;
using RenriLia.Utils;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenriLia.Patches;

[HarmonyPatchCategory("renrilia")]
[HarmonyPatch(typeof(ShaderProgramBase))]
class ShaderProgramBasePatcher {
  private static readonly MethodInfo? s_hashSetstringContains = typeof(HashSet<string>).GetMethod("Contains");
  private static readonly MethodInfo s_useFogAndLightCallsiteMethod = typeof(ShaderProgramBasePatcher).GetMethod("UseFogAndLightCallsite");
  public static void UseFogAndLightCallsite(ShaderProgramBase program) {
    RenriLiaModSystem.Instance.Events.EmitUpdatingFogAndLightProgramUniforms(program);
  }
  
  [HarmonyPatch("Use")]
  [HarmonyTranspiler]
  public static IEnumerable<CodeInstruction> ShaderProgramBaseTranspiler(IEnumerable<CodeInstruction> instructions) {
    bool found = false;
    CodeInstruction? prev1 = null;
    CodeInstruction? prev0 = null;
    
    foreach(var instruction in instructions) {

      yield return instruction;
      
      // prev1 and prev0 hold the two instructions before the current one. The inserted code lands
      // on the fall-through of brfalse, which runs when Contains returned true.
      if (prev1 != null) {
	if (
	  (prev1.operand as string == "fogandlight.fsh")
	  && (prev0!.Calls(s_hashSetstringContains))
	  && (instruction.opcode == OpCodes.Brfalse)
	) {
	  
	  yield return new CodeInstruction(OpCodes.Ldarg_0);
	  yield return new CodeInstruction(OpCodes.Call, s_useFogAndLightCallsiteMethod);
	  found = true;
	}
      }
      if (!found && prev0 != null) {
	prev1 = prev0;
	prev0 = instruction;
      }
      
      // A ldstr of the file name opens the window, and from then on prev1 and prev0 shift with
      // each instruction.
      if (!found && instruction.opcode == OpCodes.Ldstr && instruction.operand as string == "fogandlight.fsh") {
	prev0 = instruction;
      }
      
    }

    if (!found)
      throw new InvalidPatchException($"[HarmonyPatches] Could not patch shader using fogandlight! {prev0} {prev1}");
  }
}

/*
 * Widens the uniform types the game recognises when it collects uniform names, and binds named
 * UBOs after compilation. The transpiler swaps the game's regex literal in collectUniformNames for
 * ReplaceString, which puts the extra types at the front of the type alternation. A postfix on
 * Compile binds each NamedUBO in the program's ubos to its program id.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using RenriLia.RenriLia;
using RenriLia.Programs;
using RenriLia.Utils;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace RenriLia.Patches;

[HarmonyPatchCategory("renrilia")]
[HarmonyPatch(typeof(ShaderProgram))]
class ShaderProgramPatcher {

  /// <summary>
  /// The new types go first because .NET regex tries alternatives in order. If sampler2D came
  /// first, "uniform sampler2DArray tex" would match type sampler2D and capture var "Array".
  /// </summary>
  public static string NewUniformTypes =
    "sampler2DArrayShadow|" +
    "sampler2DArray|" +
    "mat4x2|" +
    "mat2x4|" +
    "image2DArray|" +
    "image2D|" +
    "dvec3|" +
    "bvec4"
    + "|";
  /// <summary>
  /// This must equal the game's literal exactly, because the transpiler matches the ldstr operand
  /// by string equality.
  /// </summary>
  public static string TargetString = @"(\s|\r\n)uniform\s*(?<type>float|int|ivec2|ivec3|ivec4|vec2|vec3|vec4|sampler2DShadow|sampler2D|samplerCube|mat3|mat4x3|mat4)\s*(\[[\d\w]+\])?\s*(?<var>[\d\w]+)";
  public static string ReplaceString = @"(\s|\r\n)uniform\s*(?<type>" + NewUniformTypes  + @"float|int|ivec2|ivec3|ivec4|vec2|vec3|vec4|sampler2DShadow|sampler2D|samplerCube|mat3|mat4x3|mat4)\s*(\[[\d\w]+\])?\s*(?<var>[\d\w]+)";
  
  [HarmonyPatch("collectUniformNames")]
  [HarmonyTranspiler]
  public static IEnumerable<CodeInstruction> ShaderProgramTranspiler(IEnumerable<CodeInstruction> instructions) {
    bool found = false;
    foreach(var instruction in instructions) {
      if (instruction.opcode == OpCodes.Ldstr && instruction.operand as string == TargetString) {
	yield return new CodeInstruction(OpCodes.Ldstr, ReplaceString);
	found = true;
      } else {
	yield return instruction;
      }
    }
    if (!found) throw new InvalidPatchException("[HarmonyPatches] Could not patch collectUniformNames!");
  }

  [HarmonyPatch("Compile")]
  [HarmonyPostfix]
  public static void OnCompile(ShaderProgram __instance) {
    foreach (var uboRef in __instance.ubos.Values) {
      if (uboRef is NamedUBO namedUbo) {
	namedUbo.BindToProgram(__instance.ProgramId);
      }
    }
  }
}

/*
 * Lets the mod set its own chunk-liquid shader uniforms during the game's chunk rendering. A
 * Harmony transpiler on RenderOIT appends a call to a static callsite after each call to the
 * WaterStillCounter setter, and that callsite raises the mod's chunk-liquid uniform event. If no
 * such setter call is found, patching throws InvalidPatchException.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using RenriLia.RenriLia;
using RenriLia.Utils;
using HarmonyLib;
using Vintagestory.Client.NoObf;

namespace RenriLia.Patches;

[HarmonyPatchCategory("renrilia")]
[HarmonyPatch(typeof(ChunkRenderer))]
class ChunkRendererPatcher {
  private static readonly MethodInfo s_waterStillCounterSetter = typeof(ShaderProgramChunkliquid).GetProperty("WaterStillCounter")?.GetSetMethod();
  private static readonly MethodInfo s_waterStillCounterSetterCallsiteMethod = typeof(ChunkRendererPatcher).GetMethod("WaterStillCounterSetterCallsite");
  public static void WaterStillCounterSetterCallsite() {
    RenriLiaModSystem.Instance.Events.EmitUpdatingChunkLiquidProgramUniforms();
  }
  
  [HarmonyPatch("RenderOIT")]
  [HarmonyTranspiler]
  public static IEnumerable<CodeInstruction> ChunkRenderTranspiler(IEnumerable<CodeInstruction> instructions) {
    bool found = false;
    foreach(var instruction in instructions) {
      yield return instruction;
      
      // The call is inserted after the setter, so event handlers run once the game has already
      // assigned WaterStillCounter.
      if (instruction.Calls(s_waterStillCounterSetter)) {
	// patch right after waterStillCounter setter in RenderOIT
	yield return new CodeInstruction(OpCodes.Call, s_waterStillCounterSetterCallsiteMethod);
	found = true;
      }
    }
    if (!found) throw new InvalidPatchException("[HarmonyPatches] Could not patch chunk renderer!");
  }
}

/*
 * Adds three Harmony patches to the cloud map renderer. OnRenderFrame gets a call after each
 * IShaderProgram.UniformMatrix call that raises the mod's cloud-map uniform event. CloudTick has
 * its dt argument clamped to at most 1 where it is stored after SpeedOfTime is read. A postfix on
 * InitCloudTiles passes the renderer instance to subscribers. Either transpiler throws
 * InvalidPatchException when its pattern isn't found, so a changed game method fails at patch
 * time.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using RenriLia.RenriLia;
using RenriLia.Utils;
using FluffyClouds;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Math = System.Math;

namespace RenriLia.Patches;

[HarmonyPatchCategory("renrilia")]
[HarmonyPatch(typeof(CloudRendererMap))]
class CloudRendererMapPatcher {
  private static readonly MethodInfo s_shaderProgramUniformMatrix = typeof(IShaderProgram).GetMethod("UniformMatrix");
  private static readonly MethodInfo s_shaderProgramUniformMatrixCallsiteMethod = typeof(CloudRendererMapPatcher).GetMethod("ShaderProgramUniformMatrixCallsite");
  public static void ShaderProgramUniformMatrixCallsite() {
    RenriLiaModSystem.Instance.Events.EmitUpdatingCloudmapProgramUniforms();
  }
  
  [HarmonyPatch("OnRenderFrame")]
  [HarmonyTranspiler]
  public static IEnumerable<CodeInstruction> CloudmapRenderTranspiler(IEnumerable<CodeInstruction> instructions) {
    bool found = false;
    foreach(var instruction in instructions) {
      yield return instruction;
      
      if (instruction.Calls(s_shaderProgramUniformMatrix)) {
	yield return new CodeInstruction(OpCodes.Call, s_shaderProgramUniformMatrixCallsiteMethod);
	found = true;
      }
    }
    if (!found) throw new InvalidPatchException("[HarmonyPatches] Could not patch cloudmap renderer!");
  }
  
  private static readonly MethodInfo? s_SpeedOfTimeGetter = typeof(IGameCalendar).GetProperty("SpeedOfTime")?.GetGetMethod();
  private static readonly MethodInfo? s_Min = typeof(Math).GetMethod("Min", [typeof(float), typeof(float)]);
  [HarmonyPatch("CloudTick")]
  [HarmonyTranspiler]
  public static IEnumerable<CodeInstruction> CloudTickTranspiler(IEnumerable<CodeInstruction> instructions) {
    // Set by each SpeedOfTime getter call and cleared once the next starg.s has been followed by
    // the clamp.
    bool atNextSTARGS = false;
    bool found = false;
    foreach(var instruction in instructions) {
      yield return instruction;
      
      if (atNextSTARGS && instruction.opcode == OpCodes.Starg_S) {
	// argument 1 is dt in CloudTick, clamp the value so time doesn't catastrophically jump off on the next day cycle
	// argument 0 is CloudRendererMap instance

	yield return new CodeInstruction(OpCodes.Ldarg_1);
	// The appended code reruns dt = Math.Min(dt, 1f) right after the game's own store: a dt of 3.5
	// becomes 1, while 0.016 passes through unchanged.
	yield return new CodeInstruction(OpCodes.Ldc_R4, 1f);
	yield return new CodeInstruction(OpCodes.Call, s_Min);
	yield return instruction.Clone(); // Starg_S
	found = true;
	atNextSTARGS = false;
      }
      
      if (instruction.Calls(s_SpeedOfTimeGetter)) {
	atNextSTARGS = true;
      }
    }
    if (!found) throw new InvalidPatchException("[HarmonyPatches] Could not patch overflow bug in cloudmap renderer!");
  }

  [HarmonyPatch("InitCloudTiles")]
  [HarmonyPostfix]
  public static void OnCloudmapInitCloudTiles(CloudRendererMap __instance) {
    RenriLiaModSystem.Instance.Events.EmitCloudmapInitCloudTiles(__instance);
  }
}

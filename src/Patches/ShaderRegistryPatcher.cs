/*
 * A Harmony postfix on ShaderRegistry.LoadShaderProgram passes each loaded program to the mod's
 * shader-program-loaded event.
 */
using RenriLia.RenriLia;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace RenriLia.Patches;

[HarmonyPatchCategory("renrilia")]
[HarmonyPatch(typeof(ShaderRegistry))]
class ShaderRegistryPatcher {
  [HarmonyPatch("LoadShaderProgram")]
  [HarmonyPostfix]
  public static void OnShaderProgramLoaded(ShaderProgram program) {
    RenriLiaModSystem.Instance.Events.EmitShaderProgramLoaded(program);
  }
}

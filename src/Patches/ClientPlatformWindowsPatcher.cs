/*
 * A Harmony postfix on ClientPlatformWindows.RebuildFrameBuffers raises the mod's
 * rebuild-frame-buffers event after the game has rebuilt them.
 */
using RenriLia.RenriLia;
using HarmonyLib;
using Vintagestory.API;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenriLia.Patches;

[HarmonyPatchCategory("renrilia")]
[HarmonyPatch(typeof(ClientPlatformWindows))]
class ClientPlatformWindowsPatcher {
  [HarmonyPatch("RebuildFrameBuffers")]
  [HarmonyPostfix]
  public static void OnRebuildFrameBuffers() {
    RenriLiaModSystem.Instance.Events.EmitRebuildFrameBuffers();
  }
}

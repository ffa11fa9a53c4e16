/*
 * Builds lists of shader patches from four patch classes, using the same reflection pattern as
 * ShaderPatcher, next to one shared watermark string.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;

namespace RenriLia.Patches;

internal static class WaterEffectsShaderPatches
{
    internal static string s_patchWatermark = "SYDANEX_WATER_PATCHED";
    /// <summary>
    /// Each list takes every static non-public field of its class and unboxes it to ShaderPatch.
    /// Those classes must therefore hold only ShaderPatch fields, or initialization of this class
    /// throws.
    /// </summary>
    internal static List<ShaderPatch> s_chunkLiquidPatches = 
        typeof(ChunkLiquidPatches)
        .GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
        .Select(f => (ShaderPatch)f.GetValue(null)!)
        .ToList();

    internal static List<ShaderPatch> s_cloudVolumetricPatches =
        typeof(CloudVolumetricPatches)
        .GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
        .Select(f => (ShaderPatch)f.GetValue(null)!)
        .ToList();

    internal static List<ShaderPatch> s_nightskyPatches =
        typeof(NightSkyPatches)
        .GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
        .Select(f => (ShaderPatch)f.GetValue(null)!)
        .ToList();

    internal static List<ShaderPatch> s_celestialObjectPatches = 
        typeof(CelestialObjectPatches)
        .GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
        .Select(f => (ShaderPatch)f.GetValue(null)!)
        .ToList();
}

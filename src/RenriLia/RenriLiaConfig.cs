/*
 * Holds the user-adjustable options as public mutable fields with their defaults, grouped into UI,
 * water, screen-space reflection and shadow settings. The class has no methods and does no
 * validation, so any value assigned is stored as given.
 */
using RenriLia.Effects;
using RenriLia.Utils;
using RenriLia.VoxelSpriteRenderer;
using HarmonyLib;
using ImGuiNET;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;

namespace RenriLia.RenriLia;

internal class RenriLiaConfig
{
    // UI
    public string SettingsGUIHotkey = "K";

    // Water Stuff
    public bool WaterEffectsEnabled = true;
    public float reflectionStrength = 0.3f;
    public bool SkyboxReflectionsEnabled = true;
    public bool WavesEnabled = true;
    public bool UnderwaterSurfaceEnabled = true;

    // SSR
    public bool SSREnabled = true;
    public bool SSREdgeAdjustEnabled = true;

    public float stride = 2.0f;
    /// <summary>
    /// Both default to -1, a negative value rather than a real step count or distance.
    /// </summary>
    public float maxSteps = -1f;
    public float maxDistance = -1f;

    // Shadow Stuff
    public bool ShadowEffectsEnabled = true;

    public bool CloudShadowsEnabled = true;
    public int CloudShadowStyle = 1;
    public float CloudShadowMax = 0.4f;

    public bool TerrainShadowsEnabled = true;
    public float TerrainShadowMax = 0.5f;
    public bool TerrainShadowTransparent = true;
    public int CascadeCount = 3;
    public bool ExtendShadowmapCascades = true;
    public bool MixWithBaseShadows = false;

    public bool RenderHorizonEnabled = true;
}

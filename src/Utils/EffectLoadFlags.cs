using System;

namespace RenriLia.Utils;

/// <summary>
/// Selects which effects StartEffects rebuilds; ReloadShaders additionally reloads every shader
/// after the rebuild.
/// </summary>
[Flags]
public enum EffectLoadFlags
{
    None = 0,
    WaterEffects = 1,
    CloudShadows = 2,
    TerrainShadows = 4,
    RenderHorizon = 8,
    ReloadShaders = 16,
    AllEffects = WaterEffects | CloudShadows | TerrainShadows | RenderHorizon
}

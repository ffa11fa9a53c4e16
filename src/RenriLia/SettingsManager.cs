/*
 * Loads one RenriLiaConfig when the manager is built and lets each property read and write that
 * object's fields in place, so the config object is the only copy of the values. Most setters go
 * through Set, which compares the old and new values and raises the matching event only on a real
 * change, after the field already holds the new value. A few setters assign directly and raise
 * nothing. A few values have no setter at all and come only from the file or the defaults.
 * StoreConfigFile serialises the whole object, so values changed without an event are saved too.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace RenriLia.RenriLia;

/// <summary>
/// The mod's settings: RenriLiaConfig as read from renrilia.json, plus session-only debug values.
/// Sets change memory only; StoreConfigFile writes them.
/// </summary>
internal class SettingsManager
{
    /// <summary>
    /// The same relative name goes to both LoadModConfig and StoreModConfig, so reading and writing
    /// always hit the same file.
    /// </summary>
    private const string ConfigFile = "renrilia.json";
    private readonly ICoreClientAPI _capi;
    /// <summary>
    /// The reference never changes after construction, but its fields are changed in place. They
    /// must stay fields and not become properties, because Set takes them by ref.
    /// </summary>
    private readonly RenriLiaConfig _config;

    public SettingsManager(RenriLiaModSystem mod)
    {
        _capi = mod.CApi;
        try
        {
            // Gives null rather than throwing when the file doesn't exist yet; that case is
            // handled after the try.
            _config = _capi.LoadModConfig<RenriLiaConfig>(ConfigFile);
        }
        catch (Exception e)
        {
            // A broken file is left as it is, so the user can mend it; this session runs on defaults.
            _capi.Logger.Error($"[RenriLia] {ConfigFile} couldn't be read, default settings are used.");
            _capi.Logger.Error(e);
            _config = new();
            return;
        }
        // No file yet: write the defaults so there is one to edit.
        if (_config == null)
        {
            _config = new();
            // Within this class this is the only place a file is written at startup, so an
            // existing, readable file is left untouched.
            StoreConfigFile();
        }
    }

    /// <summary>
    /// Writes every config field as it now stands, including values set by the setters that raise
    /// no event.
    /// </summary>
    public void StoreConfigFile() => _capi.StoreModConfig(_config, ConfigFile);

    // Subscribers rebuild shaders or GL resources, so they hear only of real changes.
    private static void Set<T>(ref T field, T value, Action<T> changed)
    {
        // The default comparer also counts two NaN floats as equal, so a repeated NaN is ignored
        // like a repeated number. Example: with reflectionStrength at 0.5, setting 0.5 returns
        // here; setting 0.6 stores 0.6 and then raises OnreflectionStrengthChanged(0.6).
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        // The field is stored before the event fires, so a handler that reads the property back
        // sees the new value, not the old one.
        field = value;
        // The delegate is read when the property setter runs. With no subscribers it is null, and
        // only the field changes.
        changed?.Invoke(value);
    }

    public event Action<bool> OnWaterEffectsEnabledChanged;
    public event Action<float> OnreflectionStrengthChanged;
    public event Action<bool> OnSkyboxReflectionsEnabledChanged;
    public event Action<bool> OnWavesEnabledChanged;
    public event Action<bool> OnUnderwaterSurfaceEnabledChanged;
    public event Action<bool> OnSSREdgeAdjustEnabledChanged;
    public event Action<float> OnstrideChanged;
    public event Action<float> OnmaxStepsChanged;
    public event Action<float> OnmaxDistanceChanged;
    public event Action<bool> OnShadowEffectsEnabledChanged;
    public event Action<bool> OnCloudShadowsEnabledChanged;
    public event Action<float> OnCloudShadowMaxChanged;
    public event Action<bool> OnTerrainShadowsEnabledChanged;
    public event Action<bool> OnExtendShadowmapCascadesChanged;
    public event Action<bool> OnRenderHorizonEnabledChanged;

    /// <summary>
    /// Has no setter, so within this class the hotkey comes only from the loaded file or the
    /// defaults.
    /// </summary>
    public string SettingsGUIHotkey => _config.SettingsGUIHotkey;

    public bool WaterEffectsEnabled { get => _config.WaterEffectsEnabled; set => Set(ref _config.WaterEffectsEnabled, value, OnWaterEffectsEnabledChanged); }
    public float reflectionStrength { get => _config.reflectionStrength; set => Set(ref _config.reflectionStrength, value, OnreflectionStrengthChanged); }
    public bool SkyboxReflectionsEnabled { get => _config.SkyboxReflectionsEnabled; set => Set(ref _config.SkyboxReflectionsEnabled, value, OnSkyboxReflectionsEnabledChanged); }
    public bool WavesEnabled { get => _config.WavesEnabled; set => Set(ref _config.WavesEnabled, value, OnWavesEnabledChanged); }
    public bool UnderwaterSurfaceEnabled { get => _config.UnderwaterSurfaceEnabled; set => Set(ref _config.UnderwaterSurfaceEnabled, value, OnUnderwaterSurfaceEnabledChanged); }

    /// <summary>
    /// SSREnabled and the other setters that assign directly skip both the equality check and any
    /// event. No subscriber is told of these changes.
    /// </summary>
    public bool SSREnabled { get => _config.SSREnabled; set => _config.SSREnabled = value; }
    public bool SSREdgeAdjustEnabled { get => _config.SSREdgeAdjustEnabled; set => Set(ref _config.SSREdgeAdjustEnabled, value, OnSSREdgeAdjustEnabledChanged); }
    public float stride { get => _config.stride; set => Set(ref _config.stride, value, OnstrideChanged); }
    public float maxSteps { get => _config.maxSteps; set => Set(ref _config.maxSteps, value, OnmaxStepsChanged); }
    public float maxDistance { get => _config.maxDistance; set => Set(ref _config.maxDistance, value, OnmaxDistanceChanged); }

    public bool ShadowEffectsEnabled { get => _config.ShadowEffectsEnabled; set => Set(ref _config.ShadowEffectsEnabled, value, OnShadowEffectsEnabledChanged); }
    public bool CloudShadowsEnabled { get => _config.CloudShadowsEnabled; set => Set(ref _config.CloudShadowsEnabled, value, OnCloudShadowsEnabledChanged); }
    public int CloudShadowStyle { get => _config.CloudShadowStyle; set => _config.CloudShadowStyle = value; }
    public float CloudShadowMax { get => _config.CloudShadowMax; set => Set(ref _config.CloudShadowMax, value, OnCloudShadowMaxChanged); }
    public bool TerrainShadowsEnabled { get => _config.TerrainShadowsEnabled; set => Set(ref _config.TerrainShadowsEnabled, value, OnTerrainShadowsEnabledChanged); }
    public float TerrainShadowMax { get => _config.TerrainShadowMax; set => _config.TerrainShadowMax = value; }
    public bool TerrainShadowTransparent { get => _config.TerrainShadowTransparent; set => _config.TerrainShadowTransparent = value; }
    public int CascadeCount { get => _config.CascadeCount; set => _config.CascadeCount = value; }
    public bool ExtendShadowmapCascades { get => _config.ExtendShadowmapCascades; set => Set(ref _config.ExtendShadowmapCascades, value, OnExtendShadowmapCascadesChanged); }
    public bool MixWithBaseShadows { get => _config.MixWithBaseShadows; set => _config.MixWithBaseShadows = value; }
    /// <summary>
    /// Read-only like the hotkey, so its value is whatever the file or the defaults held at
    /// construction.
    /// </summary>
    public bool RenderHorizonEnabled => _config.RenderHorizonEnabled;

    // Debug values live for the session only and are never written to the file.
    public bool Debug0Enabled { get; set; }
    /// <summary>
    /// These start at false or zero each session because they are plain auto-properties, not fields
    /// of _config, so StoreConfigFile never sees them.
    /// </summary>
    public bool Debug1Enabled { get; set; }
    public float Debug0 { get; set; }
    public float Debug1 { get; set; }
}

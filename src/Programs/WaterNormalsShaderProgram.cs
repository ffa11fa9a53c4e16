/*
 * A shader program that keeps a cached copy of each of its uniforms: wave toggle, time, sun
 * position, rain droplets, camera underwater state, G-buffer index, view matrices, wave region and
 * near-plane size. Its uniform setters queue an update through the base class when the value
 * differs from the cache. It follows mod settings and the frame-buffer rebuild event: the waves
 * toggle sets a uniform directly, the underwater toggle rewrites the fragment-shader prefix and
 * recompiles, and a rebuild refetches the screen size. Field of view and screen size together
 * derive halfSizeNearPlane.
 */
using System;
using RenriLia.RenriLia;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace RenriLia.Programs;

internal class WaterNormalsShaderProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor) {
  private SettingsManager _modSettings => mod.ModSettings;
  private Events _modEvents => mod.Events;
  private ISettings _gameSettings => mod.CApi.Settings;
  
  private bool _wavesEnabled;
  private float _time;
  private Vec3f _sunPosition;
  
  private float _dropletIntensity;
  private float _rainfall;
  
  private float _cameraUnderwater;
  private int _gBuffer;

  private float[] _modelViewMatrix;
  private float[] _invMVMatrix;
  private float[] _invTransMVMatrix;
  
  private Vec2f _wsWaveRegion;
  
  private float _fieldOfView;
  private Vec2f _halfSizeNearPlane;
  
  private Size2i _screenSize;

  protected override void AddSettingsWatchers() {
    _modEvents.OnRebuildFrameBuffers += OnRebuildFrameBuffers;
    _modSettings.OnWavesEnabledChanged += OnWavesEnabledChanged;
    _modSettings.OnUnderwaterSurfaceEnabledChanged += OnUnderwaterSurfaceEnabledChanged;
  }

  protected override void SetDefaults() {
    WavesEnabled = _modSettings.WavesEnabled;
    // The game setting is in degrees, so 90 becomes about 1.571 radians. It is written to the
    // field directly, so OnScreenChanged runs once, from the ScreenSize assignment below, with the
    // new value.
    _fieldOfView = float.DegreesToRadians(_gameSettings.Int.Get("fieldOfView", 0));
    ScreenSize = RenriLiaModSystem.Instance.FetchScreenSize();
    GBuffer = 0;
  }

  protected override void SetPrefix() {
    FragmentShader.PrefixCode = $"#define CS_UNDERWATER_ENABLED {(_modSettings.UnderwaterSurfaceEnabled ? 1 : 0)}\n";
  }
  
  public override bool Recompile() {
    // Every cached value except the field of view is reset to a sentinel (-1, null or false), so
    // SetDefaults and later setters queue their uniforms again for the freshly compiled program.
    _wavesEnabled = false;
    _time = -1;
    _sunPosition = null;
    _dropletIntensity = -1;
    _rainfall = -1;
    _cameraUnderwater = -1;
    _gBuffer = -1;
    _modelViewMatrix = null;
    _invMVMatrix = null;
    _invTransMVMatrix = null;
    _wsWaveRegion = null;
    _screenSize = null;
    _halfSizeNearPlane = null;
    
    bool result = Compile();
    SetDefaults();
    return result;
  }
  
  public bool WavesEnabled {
    get {
      return _wavesEnabled;
    }
    set {
      if (_wavesEnabled != value) {
        QueueUniformFloat("wavesEnabled", value ? 1 : 0);
        _wavesEnabled = value;
      }
    }
  }
  public int GBuffer {
    get {
      return _gBuffer;
    }
    set {
      if (_gBuffer != value) {
        QueueUniformInt("gBufferIn", value);
        _gBuffer = value;
      }
    }
  }
  
  public float Time {
    get {
      return _time;
    }
    set {
      if (_time != value) {
        QueueUniformFloat("time", value);
        _time = value;
      }
    }
  }
  public Vec3f SunPosition {
    get {
      return _sunPosition;
    }
    set {
      // Reference-typed properties store a clone, so later changes to the caller's object don't
      // alter the cached value.
      if (_sunPosition != value) {
        QueueUniformVec3f("sunPosition", value);
        _sunPosition = value.Clone();
      }
    }
  }

  public float Rainfall {
    get {
      return _rainfall;
    }
    set {
      // Rain changes of 0.05 or less are ignored: from 0.30, a new value of 0.33 is dropped and
      // 0.36 is taken. A value of 0 is always taken, so rain stopping is never held at a small
      // leftover value.
      if (Math.Abs(_rainfall - value) > 0.05f || value == 0.0f) {
        // Updates the cache and forwards the value through DropletIntensity, whose setter queues
        // the dropletIntensity uniform.
        DropletIntensity = _rainfall = value;
      }
    }
  }
  
  public float DropletIntensity {
    get {
      return _dropletIntensity;
    }
    set {
      if (_dropletIntensity != value) {
        QueueUniformFloat("dropletIntensity", value);
        _dropletIntensity = value;
      }
    }
  }
  public float CameraUnderwater {
    get {
      return _cameraUnderwater;
    }
    set {
      if (_cameraUnderwater != value) {
        QueueUniformFloat("cameraUnderwater", value);
        _cameraUnderwater = value;
      }
    }
  }
  
  public float FieldOfView {
    get {
      return _fieldOfView;
    }
    set {
      if (_fieldOfView != value) {
        _fieldOfView = value;
        OnScreenChanged();
      }
    }
  }
  public Vec2f WSWaveRegion {
    get {
      return _wsWaveRegion;
    }
    set {
      if (_wsWaveRegion != value) {
        QueueUniformVec2f("wsWaveRegion", value);
        _wsWaveRegion = value.Clone();
      }
    }
  }
  
  public Size2i ScreenSize {
    get {
      return _screenSize;
    }
    set {
      if (_screenSize != value) {
        _screenSize = value.Clone();
        OnScreenChanged();
      }
    }
  }
  public Vec2f HalfSizeNearPlane {
    get {
      return _halfSizeNearPlane;
    }
    set {
      if (_halfSizeNearPlane != value) {
        _halfSizeNearPlane = value.Clone();
        QueueUniformVec2f("halfSizeNearPlane", value);
      }
    }
  }

  public float[] ModelViewMatrix {
    get {
      return _modelViewMatrix;
    }
    set {
      // float[] compares by reference and the field holds a clone, so every assignment of a
      // caller's array queues the uniform again.
      if (_modelViewMatrix != value) {
        QueueUniformFloatArr("modelViewMatrix", value);
        _modelViewMatrix = (float[])value.Clone();
      }
    }
  }
  public float[] invMVMatrix {
    get {
      return _invMVMatrix;
    }
    set {
      if (_invMVMatrix != value) {
        QueueUniformFloatArr("invMVMatrix", value);
        _invMVMatrix = (float[])value.Clone();
      }
    }
  }
  public float[] invTransMVMatrix {
    get {
      return _invTransMVMatrix;
    }
    set {
      if (_invTransMVMatrix != value) {
        QueueUniformFloatArr("invTransMVMatrix", value);
        _invTransMVMatrix = (float[])value.Clone();
      }
    }
  }
  
  private void OnWavesEnabledChanged(bool e) => WavesEnabled = e;
  /// <summary>
  /// SetPrefix has to come before Recompile, since the define is compiled into the fragment shader.
  /// </summary>
  private void OnUnderwaterSurfaceEnabledChanged(bool e) {
    SetPrefix();
    Recompile();
  }
  
  private void OnRebuildFrameBuffers() => ScreenSize = RenriLiaModSystem.Instance.FetchScreenSize();
  
  private void OnScreenChanged() {
    // tan(fov/2) is the half height at distance 1, and multiplying by width/height gives the half
    // width: 90 degrees at 1920x1080 gives (1.778, 1). This reads ScreenSize, so a screen size
    // must already be set.
    float f = (float)Math.Tan(FieldOfView / 2f);
    HalfSizeNearPlane = new(f * ScreenSize.Width / ScreenSize.Height, f);
  }
  
  protected override void DisposeManaged() {
    // Unsubscribes the same three handlers that AddSettingsWatchers attached, so both lists have
    // to stay in step.
    _modEvents.OnRebuildFrameBuffers -= OnRebuildFrameBuffers;
    _modSettings.OnWavesEnabledChanged -= OnWavesEnabledChanged;
    _modSettings.OnUnderwaterSurfaceEnabledChanged -= OnUnderwaterSurfaceEnabledChanged;
  }
}

using RenriLia.RenriLia;
using Vintagestory.API.MathTools;

namespace RenriLia.Programs;

/// <summary>
/// One pass of the separable cloud shadow blur (cloudshadowblur.vsh/.fsh). Ints start at -1 so the
/// first set of any value, 0 included, is queued.
/// </summary>
internal class CloudShadowBlurShaderProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor) {
  private int _axisLength = -1;
  private int _cloudShadowStyle = -1;
  private int _axis = -1;
  private int _sourceTexture = -1;
  private Vec2f _readOffset;

  /// <summary>Texels along the blurred axis.</summary>
  public int AxisLength {
    get => _axisLength;
    set {
      if (_axisLength != value) {
        QueueUniformInt("axisLength", value);
        _axisLength = value;
      }
    }
  }
  /// <summary>0 keeps the blocky tiles unblurred, 1 blurs.</summary>
  public int CloudShadowStyle {
    get => _cloudShadowStyle;
    set {
      if (_cloudShadowStyle != value) {
        QueueUniformInt("cloudShadowStyle", value);
        _cloudShadowStyle = value;
      }
    }
  }
  /// <summary>0 horizontal, 1 vertical.</summary>
  public int Axis {
    get => _axis;
    set {
      if (_axis != value) {
        QueueUniformInt("axis", value);
        _axis = value;
      }
    }
  }
  /// <summary>Texture unit of the pass's source.</summary>
  public int SourceTexture {
    get => _sourceTexture;
    set {
      if (_sourceTexture != value) {
        QueueUniformInt("sourceTexture", value);
        _sourceTexture = value;
      }
    }
  }
  /// <summary>UV shift between the freshly marched map and the kept one.</summary>
  public Vec2f ReadOffset {
    get => _readOffset;
    set {
      if (_readOffset != value) {
        QueueUniformVec2f("readOffset", value);
        _readOffset = value.Clone();
      }
    }
  }
}

using RenriLia.RenriLia;
using Vintagestory.API.MathTools;

namespace RenriLia.Programs;

/// <summary>
/// The cloud shadow march (cloudshadowmap.comp). It writes an exponential shadow map whose depth
/// scale is fixed by CloudStart, CloudRange and K, so the fog-and-light shaders read those back to
/// compare their fragments on the same scale. Properties queue only changed values.
/// </summary>
internal class CloudShadowMapShaderProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor) {
  private Vec3f _sunPosition;
  private int _cloudmapMipSize = -1;
  private int _shadowmapSize = -1;
  private int _mapSizeScaleFactor = -1;

  /// <summary>Ray distance in tiles from depth 0 down to the plane one tile under the cloud base.</summary>
  public float CloudStart => 4f;
  /// <summary>
  /// Ray distance in tiles that spans depths 0 to 1. It ends a tile under the plane, so the ground
  /// further down sits at depth 1 and gets the clouds' plain transmittance.
  /// </summary>
  public float CloudRange => 5f;
  /// <summary>Exponent scale; exp(K) must stay below 65504, the largest value the R16F maps hold.</summary>
  public float K => 10f;

  /// <summary>False until a first march has run, so the lighting uniforms stay off until then.</summary>
  public bool UniformsReady { get; set; }

  protected override void SetDefaults() {
    QueueUniformFloat("cloudStart", CloudStart);
    QueueUniformFloat("cloudRange", CloudRange);
    QueueUniformFloat("cloudshadowK", K);
  }

  public Vec3f SunPosition {
    get => _sunPosition;
    set {
      // The caller hands in the game's own vector, so a clone is kept and every set is queued.
      if (_sunPosition != value) {
        QueueUniformVec3f("sunPosition", value);
        _sunPosition = value.Clone();
      }
    }
  }
  public int CloudmapMipSize {
    get => _cloudmapMipSize;
    set {
      if (_cloudmapMipSize != value) {
        QueueUniformInt("cloudmapMipSize", value);
        _cloudmapMipSize = value;
      }
    }
  }
  public int ShadowmapSize {
    get => _shadowmapSize;
    set {
      if (_shadowmapSize != value) {
        QueueUniformInt("shadowmapSize", value);
        _shadowmapSize = value;
      }
    }
  }
  public int MapSizeScaleFactor {
    get => _mapSizeScaleFactor;
    set {
      if (_mapSizeScaleFactor != value) {
        QueueUniformInt("mapSizeScaleFactor", value);
        _mapSizeScaleFactor = value;
      }
    }
  }
}

using RenriLia.RenriLia;

namespace RenriLia.Programs;

/// <summary>
/// Builds the max pyramid of the cloud map (cloudmapmip.comp) that the cloud shadow march skips
/// empty space with.
/// </summary>
internal class CloudmapMipShaderProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor) {
  private int _cloudmapMipSize = -1;

  /// <summary>Width of the mip image; its levels are laid out from it.</summary>
  public int CloudmapMipSize {
    get => _cloudmapMipSize;
    set {
      if (_cloudmapMipSize != value) {
        QueueUniformInt("cloudmapMipSize", value);
        _cloudmapMipSize = value;
      }
    }
  }
}

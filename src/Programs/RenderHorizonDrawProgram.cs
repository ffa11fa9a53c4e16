using RenriLia.RenriLia;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace RenriLia.Programs;

/// <summary>
/// Draws the culled pool chunks as voxel sprites. The effect sets every property each frame, so
/// they are queued unconditionally instead of being cached like the siblings' values.
/// </summary>
internal class RenderHorizonDrawProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor) {
  /// <summary>The camera in the frame the origin-relative camera matrix uses (the player at the origin).</summary>
  public Vec3d CameraToOrigin { set => QueueUniformVec3d("cameraToOrigin", value); }
  public Matrixf MVPMatrix { set => QueueUniformFloatArr("mvpMatrix", value.Values); }
  public Vec3f RayOrigin { set => QueueUniformVec3f("rayOrigin", value); }
  public bool UniformsReady { get; set; }

  // Point sizes and the fragment rays need the pixel size of the primary framebuffer.
  protected override void SetDefaults() => OnRebuildFrameBuffers();
  protected override void AddSettingsWatchers() => mod.Events.OnRebuildFrameBuffers += OnRebuildFrameBuffers;
  protected override void DisposeManaged() => mod.Events.OnRebuildFrameBuffers -= OnRebuildFrameBuffers;
  void OnRebuildFrameBuffers() {
    var size = mod.FetchScreenSize();
    QueueUniformVec2f("viewSize", new(size.Width, size.Height));
  }
}

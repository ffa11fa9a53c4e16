using RenriLia.RenriLia;
using Vintagestory.API.MathTools;

namespace RenriLia.Programs;

/// <summary>
/// The culling pass over the chunk pool (shaderincludes/vsrchunkculling.glsl): for each target a
/// chunk passes it appends draw commands and a record, and with feedback on it writes the level of
/// detail the effect wants. The effect sets every property each frame, so they are queued
/// unconditionally; the planes are camera-relative, as the pass places the chunks.
/// </summary>
internal class ChunkCommandProcessorProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor) {
  /// <summary>The define that picks the pass's targets: 0 the terrain shadow cascades, 1 the horizon's view.</summary>
  public static readonly string[] Profiles = ["VSR_TERRAINSHADOWS", "VSR_HORIZON"];
  public string Profile { get; set; }
  public byte EffectRegistryBit { set => QueueUniformInt("effectRegistryBit", value); }
  public bool FeedbackEnabled { set => QueueUniformInt("feedbackEnabled", value ? 1 : 0); }
  /// <summary>Six planes, two per mat2x4.</summary>
  public float[] MainCameraFrustumPlanes { set => QueueUniformMatrix2x4Array("frustumPlanes", value, 3); }
  public Vec3d PlayerWorldPos { set => QueueUniformVec3d("playerWorldPos", value); }
  public Vec3d CameraWorldPos { set => QueueUniformVec3d("cameraWorldPos", value); }
  public Vec3f OrthographicDir { set => QueueUniformVec3f("orthographicDir", value); }
  /// <summary>Each cascade's slice near and far plane, one mat2x4 per cascade.</summary>
  public float[] NearFarCullingPlanes { set => QueueUniformMatrix2x4Array("slicePlanes", value, 4); }
  public Vec2i FrustumFacing { set => QueueUniformVec2i("frustumFacing", value); }
  public Vec4i LTRBFacings { set => QueueUniformVec4i("ltrbFacings", value); }
  /// <summary>Each cascade's four light box sides, one mat4 per cascade.</summary>
  public float[] CullingPlanes { set => QueueUniformMatrix4Array("cullingPlanes", value, 4); }
  public Vec4f ExtraSlicePlane { set => QueueUniformVec4f("extraSlicePlane", value); }

  protected override void SetPrefix() => ComputeShader.PrefixCode = $"#define {Profile} 1\n";
}

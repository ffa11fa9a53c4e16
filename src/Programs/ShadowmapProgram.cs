using System;
using RenriLia.RenriLia;
using RenriLia.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace RenriLia.Programs;

/// <summary>
/// Draws the terrain shadow cascades from the voxel bricks, and fits them: Update splits the view
/// frustum into CascadeCnt slices and fits a light orthographic box around each. All of it is
/// relative to the camera origin, where the game's chunk shaders place their vertices.
/// </summary>
internal class ShadowmapProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor) {
  /// <summary>Split distances blend logarithmic (1) and even (0) steps through the view depth.</summary>
  const float LogSplitWeight = 0.75f;
  /// <summary>
  /// Depth a box keeps toward the sun before its slice; casters further up land on its near plane
  /// through the draw's depth clamp, which still shadows all behind them.
  /// </summary>
  const float CasterDepth = 64;

  readonly float[] _slicePlanes = new float[32];
  readonly int[] _facings = new int[6];
  Vec2i _mapSizes;

  public bool UniformsReady { get; set; }
  public int CascadeCnt { get; private set; }
  public Matrixf[] CascadeMatrixes { get; } = [new(), new(), new(), new()];
  public Vec3f SunDir { get; private set; }
  /// <summary>Far view depth of each cascade's slice; the unused ones repeat the last.</summary>
  public Vec4f SplitEdges { get; private set; }
  /// <summary>Normal offset per cascade in blocks, a texel and a half of its map.</summary>
  public Vec4f NormalOffsetScales { get; private set; }
  /// <summary>Per cascade, the depth along the light past which nothing shadows its slice.</summary>
  public Vec4f ExtraSlicePlane { get; private set; }
  /// <summary>Four planes per cascade, the sides of its light box; unused cascades reject all.</summary>
  public float[] CullingPlanes { get; } = new float[64];
  /// <summary>1 where the slices' near or far plane can cull casters: the light leaves it.</summary>
  public Vec2i FrustumFacing => new(_facings[4], _facings[5]);
  public Vec4i GetFacingsAsVec4i() => new(_facings[0], _facings[1], _facings[2], _facings[3]);
  /// <summary>Each cascade's slice near and far plane.</summary>
  public float[] GetSlicePlanes() => _slicePlanes;

  /// <summary>X the near map's edge in texels, Y the far map's.</summary>
  public Vec2i MapSizes {
    get => _mapSizes;
    set {
      _mapSizes = value;
      QueueUniformVec2i("mapSizes", value);
    }
  }

  public void Update(Vec3f sunPosition, Vec3d cameraPos, float[] cameraMatrixOriginf, float fov, float[] cameraPlanes) {
    CascadeCnt = Math.Clamp(mod.ModSettings.CascadeCount, 1, mod.ModSettings.ExtendShadowmapCascades ? 4 : 3);
    float[] invView = Mat4f.Invert(new float[16], cameraMatrixOriginf);
    float[] eye = invView[12..15], forward = [-invView[8], -invView[9], -invView[10]];
    float eyeDepth = Dot(forward, 0, eye);
    // Distances of the camera planes from the eye along the view, the near one's normal being forward.
    float near = -eyeDepth - cameraPlanes[19], far = Dot(cameraPlanes, 20, eye) + cameraPlanes[23];
    float[] edges = new float[5];
    for (int c = 0; c < 5; c++) {
      float f = Math.Min(c, CascadeCnt) / (float)CascadeCnt;
      edges[c] = LogSplitWeight * near * MathF.Pow(far / near, f) + (1 - LogSplitWeight) * (near + (far - near) * f);
    }

    SunDir = sunPosition / MathF.Sqrt(sunPosition.X * sunPosition.X + sunPosition.Y * sunPosition.Y + sunPosition.Z * sunPosition.Z);
    float[] light = [-SunDir.X, -SunDir.Y, -SunDir.Z];
    // The light looks along its direction from the camera origin; straight down it needs another up.
    float[] lightView = Mat4f.LookAt(new float[16], [0, 0, 0], light, MathF.Abs(light[1]) > 0.99f ? [0, 0, 1] : [0, 1, 0]);
    float[] right = [lightView[0], lightView[4], lightView[8]], up = [lightView[1], lightView[5], lightView[9]];
    for (int i = 0; i < 6; i++) _facings[i] = Dot(cameraPlanes, i * 4, light) <= 0 ? 1 : 0;
    // The camera's world position in light space, so that the boxes snap to a texel grid fixed in
    // the world and shadow edges hold still while the camera moves.
    double worldX = right[0] * cameraPos.X + right[1] * cameraPos.Y + right[2] * cameraPos.Z;
    double worldY = up[0] * cameraPos.X + up[1] * cameraPos.Y + up[2] * cameraPos.Z;
    Size2i screen = mod.FetchScreenSize();
    float[] offsets = new float[4], depths = new float[4];

    for (int c = 0; c < 4; c++) {
      if (c >= CascadeCnt) {
        for (int i = 0; i < 4; i++) SetPlane(CullingPlanes, c * 16 + i * 4, right, 0, -1);
        continue;
      }
      CSMath.ExtractFrustumVertices(invView, fov, (float)screen.Width / screen.Height, edges[c], edges[c + 1], out Vec3f[] corners);
      foreach (Vec3f corner in corners) CSMath.MulWithVec3_Position(lightView, corner, corner);
      CSMath.GetBoundingBox(corners, new Vec3f(1, 1, 1), out Vec3f min, out Vec3f max, out Vec3f center);
      // The radius about the corners' mean, unlike their box, keeps its size as the camera turns,
      // and whole blocks keep float noise out of the texel size.
      float radius = 0;
      foreach (Vec3f corner in corners) {
        Vec3f d = corner - center;
        radius = MathF.Max(radius, MathF.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z));
      }
      radius = MathF.Ceiling(radius);
      float texel = 2 * radius / (c < 2 ? MapSizes.X : MapSizes.Y);
      // One texel more than the radius covers the snap, and keeps the edges on the grid.
      float half = radius + texel;
      float x = (float)(Math.Floor((center.X + worldX) / texel) * texel - worldX);
      float y = (float)(Math.Floor((center.Y + worldY) / texel) * texel - worldY);
      // The view looks down -Z: depth along the light is -z. A block of room keeps the far corners in.
      float zNear = -max.Z - CasterDepth, zFar = -min.Z + 1;
      float[] ortho = new float[16];
      ortho[0] = ortho[5] = 1 / half;
      ortho[10] = -2 / (zFar - zNear);
      ortho[12] = -x / half;
      ortho[13] = -y / half;
      ortho[14] = -(zFar + zNear) / (zFar - zNear);
      ortho[15] = 1;
      CascadeMatrixes[c].Set(ortho).Mul(lightView);

      SetPlane(CullingPlanes, c * 16, right, 1, half - x);
      SetPlane(CullingPlanes, c * 16 + 4, right, -1, half + x);
      SetPlane(CullingPlanes, c * 16 + 8, up, 1, half - y);
      SetPlane(CullingPlanes, c * 16 + 12, up, -1, half + y);
      SetPlane(_slicePlanes, c * 8, forward, 1, -eyeDepth - edges[c]);
      SetPlane(_slicePlanes, c * 8 + 4, forward, -1, eyeDepth + edges[c + 1]);
      depths[c] = zFar;
      offsets[c] = 1.5f * texel;
    }
    SplitEdges = new(edges[1], edges[2], edges[3], edges[4]);
    NormalOffsetScales = new(offsets[0], offsets[1], offsets[2], offsets[3]);
    ExtraSlicePlane = new(depths[0], depths[1], depths[2], depths[3]);
    QueueUniformMatrix4Array("cascadeMatrixes", CascadeMatrixes, 4);
  }

  static float Dot(float[] a, int offset, float[] b) => a[offset] * b[0] + a[offset + 1] * b[1] + a[offset + 2] * b[2];

  static void SetPlane(float[] planes, int at, float[] normal, float sign, float distance) {
    for (int i = 0; i < 3; i++) planes[at + i] = sign * normal[i];
    planes[at + 3] = distance;
  }
}

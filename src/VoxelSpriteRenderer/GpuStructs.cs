using System.Runtime.InteropServices;

namespace RenriLia.VoxelSpriteRenderer;

/// <summary>
/// GL's draw-arrays-indirect command. The culling pass points First at a brick (brick * 1024) and
/// lets BaseInstance tell the vertex stage which ChunkUniformData record the brick belongs to.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DAICommand
{
    public uint Count, InstanceCount, First, BaseInstance;
}

/// <summary>
/// std430 `struct ChunkUniformData { ivec4 origin; uvec4 lod; }`: origin.xyz the chunk's world
/// block origin, origin.w its RegisteredEffects bits; lod.x the loaded level (cells of 32 >> lod
/// blocks), lod.y its voxel count, lod.z/lod.w its four brick indices, two 16-bit halves each
/// (low half first). The chunk pool holds one per slot; the culling pass copies them for the draws.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ChunkUniformData
{
    public int OriginX, OriginY, OriginZ, RegisteredEffects;
    public uint Level, VoxelCount, Bricks01, Bricks23;
}

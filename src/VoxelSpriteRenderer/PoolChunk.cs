using System.Collections;
using Vintagestory.API.MathTools;

namespace RenriLia.VoxelSpriteRenderer;

/// <summary>
/// A chunk as IntakeProcessor summarised it: LODData[k] holds the 8^k face summaries of level k in
/// octree order, LODCount[k] the entries level k loads, and level 5 keeps only the occupied voxels
/// (LOD5Occupancy) with their faces in intake order (LOD5FaceVisibility).
/// </summary>
internal class PoolChunk(BlockPos origin, byte[][] lodData, int[] lodCount, BitArray lod5Occupancy, byte[] lod5FaceVisibility)
{
    public BlockPos Origin { get; } = origin;
    /// <summary>The processors key their work by it, so a chunk tesselated again at the same origin meets its predecessor's work.</summary>
    public int ChunkHash { get; } = origin.GetHashCode();
    public uint ChunkPoolIndex { get; set; }
    /// <summary>One bit per feedback region (effect) that draws this chunk.</summary>
    public int RegisteredEffects { get; set; }
    public byte[][] LODData { get; } = lodData;
    public int[] LODCount { get; } = lodCount;
    public BitArray LOD5Occupancy { get; } = lod5Occupancy;
    public byte[] LOD5FaceVisibility { get; } = lod5FaceVisibility;

    // Written by ChunkMemoryManager under its pool lock: the level whose voxels sit in Bricks.
    public int LoadedLevel = -1;
    public int VoxelCount;
    public ushort[] Bricks = [];
}

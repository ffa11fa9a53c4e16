/*
 * Loads one level of detail of a pooled chunk into reserved bricks as packed voxel words. Requests
 * go through the ChunkAsyncProcessor base and are keyed by chunk hash and load state. Each brick
 * is first taken from the brick pool semaphore and then reserved in the memory manager, so the
 * semaphore count and the free brick count must stay in step. The packed voxels and the brick
 * indices go to SetChunkBricks together.
 */
using RenriLia.RenriLia;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Threading.Tasks;
using Vintagestory.API.Common;
using static RenriLia.VoxelSpriteRenderer.VSRProcess;

namespace RenriLia.VoxelSpriteRenderer;

/// <summary>
/// LoadState indexes LODCount and LODData, and 5 selects the full voxel data.
/// </summary>
internal record struct ChunkLoadingData(PoolChunk Chunk, int LoadState);

internal class LoadingProcessor : ChunkAsyncProcessor<ChunkLoadingData>
{
    protected override string ProcessName => "ChunkLoading";
    protected override int GetItemHash(ChunkLoadingData item) => item.Chunk.ChunkHash;
    // A request for another level waits for the running load, one for the same level is dropped.
    protected override int GetItemProcessId(ChunkLoadingData item) => item.LoadState;

    private readonly ChunkMemoryManager _memoryManager;
    private readonly SemaphoreSlim _brickPoolSemaphore;

    public LoadingProcessor(ChunkMemoryManager memoryManager, int maxConcurrent, SemaphoreSlim brickPoolSemaphore)
        : base(maxConcurrent)
    {
        _memoryManager = memoryManager;
        _brickPoolSemaphore = brickPoolSemaphore;
    }

    public void SetChunkLoadState(ChunkLoadingData data) => Add(data);

    protected override async Task ProcessItemAsync(ChunkLoadingData data, CancellationToken ct)
    {
        await LoadLevelOfDetail(data, ct);
    }

    private async Task LoadLevelOfDetail(ChunkLoadingData data, CancellationToken ct)
    {
        int voxelsToLoad = data.Chunk.LODCount[data.LoadState];
        // This is a ceiling division capped at four. For example, 2.5 bricks' worth of voxels
        // needs 3 bricks, and zero voxels reserves none.
        int brickCount = Math.Min(4, (voxelsToLoad + ChunkMemoryManager.BrickSize - 1) / ChunkMemoryManager.BrickSize);
        ushort[] brickIndices = new ushort[brickCount];

        int reserved = 0;
        try
        {
            for (int i = 0; i < brickCount; i++)
            {
                // The semaphore permit comes before the index reservation, so the semaphore bounds
                // how many bricks can be reserved.
                await _brickPoolSemaphore.WaitAsync(ct);
                if (_brickPoolSemaphore.CurrentCount == 0) RenriLiaModSystem.Instance.Log(EnumLogType.Warning, "Brick pool semaphore saturated");
                if (!_memoryManager.ReserveBrickIndex(out ushort index))
                    throw new InvalidOperationException("[ChunkLoading] Semaphore out of alignment with brick pool");
                brickIndices[reserved++] = index;
            }

            List<uint> packedVoxels = [];
            int faceVisibilityIdx = 1;

            if (data.LoadState == 5)
            {
                // Set bits are walked in ascending order while face bytes are read from the end
                // backwards. This matches intake, which stores voxels from the highest index down
                // to 0. The loop stops after voxelsToLoad entries.
                for (int i = 0; faceVisibilityIdx <= voxelsToLoad && i < data.Chunk.LOD5Occupancy.Length; i++)
                    if (data.Chunk.LOD5Occupancy[i]) packedVoxels.Add(_memoryManager.OctToBlock[i] + ((uint)data.Chunk.LOD5FaceVisibility[^faceVisibilityIdx++] << 26));
            }
            else
            {
                // Coarser levels pack only their nonempty entries, using the entry index as the
                // octree position.
                for (int i = 0; i < data.Chunk.LODData[data.LoadState].Length; i++)
                {
                    uint vis = data.Chunk.LODData[data.LoadState][i];
                    if (vis == 0) continue;
                    packedVoxels.Add(_memoryManager.OctToBlock[i] + (vis << 26));
                }
            }

            // The rented buffer can be longer than requested, so it is sliced to exactly
            // voxelsToLoad words.
            using var voxelsOwner = MemoryPool<uint>.Shared.Rent(voxelsToLoad);
            packedVoxels.CopyTo(voxelsOwner.Memory.Slice(0, voxelsToLoad).Span);
            // The cancellation check comes before the bricks are handed over, so a cancelled load
            // commits nothing.
            ct.ThrowIfCancellationRequested();
            _memoryManager.SetChunkBricks(data, brickIndices, voxelsOwner.Memory.Slice(0, voxelsToLoad).Span);
        }
        catch
        {
            // Bricks reserved before a cancellation or an error go back to the pool; SetChunkBricks,
            // the last call, takes them only once it has run.
            _memoryManager.FreeBricks(brickIndices[..reserved]);
            // Rethrowing after the cleanup lets the failure or cancellation reach the caller.
            throw;
        }
    }

    public override string GetStatsString() => base.GetStatsString() + $"Brick pool semaphore: {_brickPoolSemaphore.CurrentCount}";
}

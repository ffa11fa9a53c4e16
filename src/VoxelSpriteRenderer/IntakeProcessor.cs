using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace RenriLia.VoxelSpriteRenderer;

/// <summary>
/// Visibility holds one byte per block of the chunk; the top bit marks a block and the low seven
/// bits hold its face flags.
/// </summary>
internal record struct ChunkIntakeData(byte[] Visibility, BlockPos ChunkOrigin, bool SkippedChunkCenter);

internal class IntakeProcessor : ChunkAsyncProcessor<ChunkIntakeData>
{
    protected override string ProcessName => "ChunkIntake";

    private readonly ChunkMemoryManager _memoryManager;
    private readonly SemaphoreSlim _chunkPoolSemaphore;

    private const byte FaceVisibilityMask = 0b01111111;
    public bool IncludeTransparent = false;

    public IntakeProcessor(ChunkMemoryManager memoryManager, int maxConcurrent, SemaphoreSlim chunkPoolSemaphore)
        : base(maxConcurrent)
    {
        _memoryManager = memoryManager;
        _chunkPoolSemaphore = chunkPoolSemaphore;
    }

    protected override int GetItemHash(ChunkIntakeData data) => data.ChunkOrigin.GetHashCode();
    protected override int GetItemProcessId(ChunkIntakeData data) => data.SkippedChunkCenter ? (int)VSRProcess.BaseProcessType.IntakeSkipped : (int)VSRProcess.BaseProcessType.IntakeFull;

    public void AddChunk(ChunkIntakeData data)
    {
        Add(data);
    }

    /// <summary>
    /// Each item holds one chunk-pool slot from reserving until the chunk is added, so the
    /// semaphore count has to match the free pool slots.
    /// </summary>
    protected override async Task ProcessItemAsync(ChunkIntakeData data, CancellationToken ct)
    {
        await _chunkPoolSemaphore.WaitAsync(ct);

        try
        {
            // A failed reserve after the semaphore wait means the two counts have drifted, which
            // is treated as a fault rather than retried.
            if (!_memoryManager.ReserveChunkPoolIndex(data.ChunkOrigin, out uint poolIndex))
                throw new InvalidOperationException("[ChunkIntake] Semaphore out of alignment with chunk pool");

            PoolChunk? chunk = ProcessChunkData(data);

            // A chunk with no visible faces at any level, or one cancelled meanwhile, gives its
            // slot back and is never pooled.
            if (chunk == null || ct.IsCancellationRequested)
            {
                _memoryManager.ReleaseChunkPoolIndex(poolIndex);
                return;
            }

            chunk.ChunkPoolIndex = poolIndex;
            chunk.RegisteredEffects = 15;
            _memoryManager.AddChunkToPool(chunk);
        }
        catch (OperationCanceledException)
        {
            // that's fine
        }
    }

    /// <summary>
    /// Walks the chunk in octree order from index 32767 down to 1 and ORs each voxel's faces into
    /// every coarser level, giving summaries of 1, 8, 64, 512 and 4096 entries.
    /// </summary>
    private PoolChunk? ProcessChunkData(ChunkIntakeData data)
    {
        uint[] SummariseOffsets = [0, 7, 63, 511, 4095];
        byte[][] ChunkSummaries = [new byte[1], new byte[8], new byte[64], new byte[512], new byte[4096]];
        int[] LODCount = new int[6];

        List<byte> voxels = [];
        System.Collections.BitArray voxelOccupancy = new(data.Visibility.Length);

        int k = 5;
        // Index 0 is left out of the loop and handled after it.
        for (int i = 32767; i > 0; i--)
        {
            // k drops at each boundary (4095, 511, 63, 7), so indexes below 8 only fill the two
            // coarsest levels.
            if (i is 4095 or 511 or 63 or 7) k--;

            uint blockIndex = _memoryManager.OctToBlock[i];
            byte vis = data.Visibility[blockIndex];
            // The top bit of the visibility byte marks a block, so vis / 128 is nonzero only when
            // it is set. Faces of an entry that is no block enter no level.
            bool hasBlock = IncludeTransparent || vis / 128 > 0;
            vis &= hasBlock ? FaceVisibilityMask : (byte)0;

            if (hasBlock && vis > 0)
            {
                voxelOccupancy[i] = true;
                voxels.Add(vis);
            }

            // Levels finer than k already contain index i, so they are ORed in place and counted
            // as nonempty.
            for (int j = 5; j > k; j--)
            {
                ChunkSummaries[j - 1][i] |= j == 5 ? vis : ChunkSummaries[j][i];
                if (ChunkSummaries[j - 1][i] > 0)
                    LODCount[j - 1]++;
            }

            // write LODs if we've just reached their minimum size
            ChunkSummaries[k - 1][i & SummariseOffsets[k - 1]] |= k == 5 ? vis : ChunkSummaries[k][i];
        }

        // Index 0 is folded into every level from the finest up to the root, counting each
        // nonempty entry; its block bit and faces are read as in the loop.
        byte vis0 = (byte)(IncludeTransparent || data.Visibility[0] / 128 > 0 ? data.Visibility[0] & FaceVisibilityMask : 0);
        ChunkSummaries[4][0] |= vis0;
        for (int i = 4; i > 0; i--)
        {
            ChunkSummaries[i - 1][0] |= ChunkSummaries[i][0];
            if (ChunkSummaries[i][0] > 0)
                LODCount[i]++;
        }

        ChunkSummaries[0][0] |= vis0;
        // The root is the one entry of level 0, nonempty whenever any level is.
        LODCount[0] = ChunkSummaries[0][0] > 0 ? 1 : 0;

        if (vis0 > 0)
        {
            voxelOccupancy[0] = true;
            voxels.Add(vis0);
        }

        // The finest level counts the voxels themselves, not summary entries.
        LODCount[5] = voxels.Count;

        if (ChunkSummaries[0][0] == 0)
            return null;

        return new PoolChunk(data.ChunkOrigin, ChunkSummaries, LODCount, voxelOccupancy, voxels.ToArray());
    }

    /// <summary>
    /// The figure in brackets is the number of pool slots taken.
    /// </summary>
    public override string GetStatsString() => base.GetStatsString() + $"Chunk pool semaphore: {_chunkPoolSemaphore.CurrentCount} ({ChunkMemoryManager.ChunkPoolSize - _chunkPoolSemaphore.CurrentCount})";
}

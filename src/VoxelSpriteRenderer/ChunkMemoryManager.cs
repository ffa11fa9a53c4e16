using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using RenriLia.RenriLia;
using RenriLia.Utils;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.Client.NoObf;

namespace RenriLia.VoxelSpriteRenderer;

/// <summary>
/// Owns the chunk pool and the brick pool and their GPU copies. The processors fill the pools from
/// worker threads; every GL call they cause is queued and run by the MemoryManagerTasks renderer on
/// the render thread. GPU side, for the culling pass: SSBO 1 holds ChunkUniformData[ChunkPoolSize]
/// (a slot with origin.w 0 is empty), SSBO 2 the dispatched region's feedback (uint per slot); the
/// pass runs in groups of 64 invocations, one per slot. For the draws, SSBO 6 holds the bricks,
/// BrickSize packed voxels each: the block index of the cell's corner in the low 15 bits, its faces
/// from bit 26.
/// </summary>
internal class ChunkMemoryManager(ClientMain game, RenriLiaModSystem mod) : IDisposable
{
    public const int ChunkPoolSize = 5000, BrickSize = 1024;
    /// <summary>Room for four bricks, the most a level takes, in every pool slot, so loading never waits on bricks.</summary>
    public const int BrickPoolSize = 4 * ChunkPoolSize;
    /// <summary>Level 3 (512 cells of four blocks) fits one brick, so every new chunk shows at once and feedback refines it.</summary>
    const int FirstLevel = 3;
    const int GroupSize = 64, RegionBytes = ChunkPoolSize * sizeof(uint);
    static readonly int RecordBytes = Marshal.SizeOf<ChunkUniformData>();

    public int FeedbackRegionCount { get; init; }
    public FeedbackRegion[] FeedbackRegions { get; private set; }

    public readonly uint[] OctToBlock = BuildOctToBlock();
    internal readonly PoolChunk[] ChunkPool = new PoolChunk[ChunkPoolSize];
    internal readonly SemaphoreSlim ChunkPoolSemaphore = new(ChunkPoolSize), BrickPoolSemaphore = new(BrickPoolSize);
    internal int ChunkPoolBuffer, BrickBuffer, FeedbackBuffer;

    readonly Lock _poolLock = new();
    readonly Dictionary<int, PoolChunk> _chunksByHash = [];
    readonly Stack<uint> _freeSlots = new(Enumerable.Range(0, ChunkPoolSize).Reverse().Select(i => (uint)i));
    readonly Stack<ushort> _freeBricks = new(Enumerable.Range(0, BrickPoolSize).Reverse().Select(i => (ushort)i));
    readonly ConcurrentQueue<Action> _glTasks = new();
    readonly uint[] _feedback = new uint[ChunkPoolSize];
    // The level each region last asked for, per slot; a chunk loads the finest any region wants.
    byte[][] _wanted;
    int _voxelArray;
    SydanexRenderer _tasksRenderer;
    IntakeProcessor _intake;
    LoadingProcessor _loader;
    UnloadProcessor _unloader;
    VisibilityProcessor _visibility;

    static uint[] BuildOctToBlock()
    {
        uint[] octToBlock = new uint[CSMath.MaxOctantArraySize];
        CSMath.BuildOctantPositionsArray(CSMath.MaxOctantDepth, ref octToBlock);
        return octToBlock;
    }

    public void Initialize()
    {
        int[] buffers = new int[3];
        GL.CreateBuffers(3, buffers);
        (ChunkPoolBuffer, BrickBuffer, FeedbackBuffer) = (buffers[0], buffers[1], buffers[2]);
        GL.NamedBufferStorage(ChunkPoolBuffer, ChunkPoolSize * RecordBytes, IntPtr.Zero, BufferStorageFlags.DynamicStorageBit);
        GL.NamedBufferStorage(BrickBuffer, BrickPoolSize * BrickSize * sizeof(uint), IntPtr.Zero, BufferStorageFlags.DynamicStorageBit);
        GL.NamedBufferStorage(FeedbackBuffer, FeedbackRegionCount * RegionBytes, IntPtr.Zero, BufferStorageFlags.DynamicStorageBit);
        // The sprite draws fetch their voxels from SSBO 6 by vertex id, but core GL still wants a vertex array bound.
        _voxelArray = GL.GenVertexArray();

        FeedbackRegions = [.. Enumerable.Range(0, FeedbackRegionCount).Select(i => new FeedbackRegion(i, i * RegionBytes))];
        _wanted = [.. FeedbackRegions.Select(_ => new byte[ChunkPoolSize])];

        _tasksRenderer = new(RenderParams.MemoryManagerTasks, RunFrameTasks);
        mod.CApi.Event.RegisterRenderer(_tasksRenderer, _tasksRenderer.RenderStage, _tasksRenderer.ProfilingName);

        _unloader = new(this, 2);
        _loader = new(this, 4, BrickPoolSemaphore);
        _intake = new(this, 4, ChunkPoolSemaphore);
        _visibility = new(this, game, 2);
        // Chunks tesselated before the manager started never reach the tesselator patch again on their own.
        foreach (var (coords, chunk) in game.WorldMap.LoadedChunks())
            _visibility.CalculateVisibilityAndAddChunk(new(chunk, coords, new BlockPos(coords.X * 32, coords.Y * 32, coords.Z * 32)));
    }

    public void AddChunkFromVisibilityData(byte[] visibility, bool skipChunkCenter, BlockPos origin)
    {
        _intake.IncludeTransparent = mod.ModSettings.TerrainShadowTransparent;
        _intake.AddChunk(new(visibility, origin, skipChunkCenter));
    }

    public bool ReserveChunkPoolIndex(BlockPos origin, out uint index)
    {
        lock (_poolLock) return _freeSlots.TryPop(out index);
    }

    public void ReleaseChunkPoolIndex(uint index)
    {
        lock (_poolLock) _freeSlots.Push(index);
        ChunkPoolSemaphore.Release();
    }

    public void AddChunkToPool(PoolChunk chunk)
    {
        lock (_poolLock)
        {
            if (_chunksByHash.Remove(chunk.ChunkHash, out var old)) _unloader.UnloadChunk(new(old));
            _chunksByHash[chunk.ChunkHash] = chunk;
            ChunkPool[chunk.ChunkPoolIndex] = chunk;
            UploadRecord(chunk.ChunkPoolIndex, Record(chunk));
        }
        _loader.SetChunkLoadState(new(chunk, FirstLevel));
    }

    public void RemoveChunkFromPool(int chunkHash, uint chunkPoolIndex)
    {
        lock (_poolLock)
        {
            // A replaced chunk shares its hash with the chunk that replaced it, which stays.
            if (_chunksByHash.TryGetValue(chunkHash, out var current) && current == ChunkPool[chunkPoolIndex]) _chunksByHash.Remove(chunkHash);
            FreeBricks(ChunkPool[chunkPoolIndex].Bricks);
            ChunkPool[chunkPoolIndex] = null;
            UploadRecord(chunkPoolIndex, default);
            _freeSlots.Push(chunkPoolIndex);
        }
        ChunkPoolSemaphore.Release();
    }

    public bool ReserveBrickIndex(out ushort index)
    {
        lock (_poolLock) return _freeBricks.TryPop(out index);
    }

    /// <summary>
    /// Puts the level's voxels into the reserved bricks, as many as they hold, and frees the bricks
    /// of the level they replace. The pool lock orders the queued uploads after those of any chunk
    /// that held the bricks before.
    /// </summary>
    public void SetChunkBricks(ChunkLoadingData data, ushort[] bricks, Span<uint> voxels)
    {
        PoolChunk chunk = data.Chunk;
        uint[] loaded = voxels[..Math.Min(voxels.Length, bricks.Length * BrickSize)].ToArray();
        lock (_poolLock)
        {
            // The chunk left the pool while its level was loading.
            if (ChunkPool[chunk.ChunkPoolIndex] != chunk)
            {
                FreeBricks(bricks);
                return;
            }
            FreeBricks(chunk.Bricks);
            (chunk.Bricks, chunk.LoadedLevel, chunk.VoxelCount) = (bricks, data.LoadState, loaded.Length);
            _glTasks.Enqueue(() =>
            {
                using GCHandleProvider pin = new(loaded);
                for (int i = 0; i * BrickSize < loaded.Length; i++)
                    GL.NamedBufferSubData(BrickBuffer, bricks[i] * BrickSize * sizeof(uint), Math.Min(BrickSize, loaded.Length - i * BrickSize) * sizeof(uint), pin.Pointer + i * BrickSize * sizeof(uint));
            });
            UploadRecord(chunk.ChunkPoolIndex, Record(chunk));
        }
    }

    /// <summary>
    /// Runs the bound culling program over every pool slot with the region's feedback bound; a
    /// region that was not pending had its feedback written, so it is fenced for the readback.
    /// </summary>
    public void DispatchProcessing(FeedbackRegion region)
    {
        GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 1, ChunkPoolBuffer);
        GL.BindBufferRange(BufferRangeTarget.ShaderStorageBuffer, 2, FeedbackBuffer, region.Offset, RegionBytes);
        GL.DispatchCompute((ChunkPoolSize + GroupSize - 1) / GroupSize, 1, 1);
        // The draws read the commands, counters and records, and the readback the feedback.
        GL.MemoryBarrier(MemoryBarrierFlags.CommandBarrierBit | MemoryBarrierFlags.ShaderStorageBarrierBit | MemoryBarrierFlags.AtomicCounterBarrierBit | MemoryBarrierFlags.BufferUpdateBarrierBit);
        if (region.Pending) return;
        region.Fence = GL.FenceSync(SyncCondition.SyncGpuCommandsComplete, WaitSyncFlags.None);
        region.Pending = true;
    }

    public void BindBrickPoolVoxelArray()
    {
        GL.BindVertexArray(_voxelArray);
        GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 6, BrickBuffer);
    }

    void RunFrameTasks()
    {
        while (_glTasks.TryDequeue(out var task)) task();
        foreach (var region in FeedbackRegions)
            if (region.Pending) ReadFeedback(region);
    }

    /// <summary>
    /// Reads a region back once its fence is signalled, clears it for the next dispatch, and asks
    /// LoadingProcessor for each chunk whose wanted level is not the loaded one. A fence an effect
    /// deleted (on its reload) drops that feedback.
    /// </summary>
    void ReadFeedback(FeedbackRegion region)
    {
        if (GL.IsSync(region.Fence))
        {
            if (GL.ClientWaitSync(region.Fence, ClientWaitSyncFlags.None, 0) is not (WaitSyncStatus.AlreadySignaled or WaitSyncStatus.ConditionSatisfied)) return;
            GL.DeleteSync(region.Fence);
            using GCHandleProvider pin = new(_feedback);
            GL.GetNamedBufferSubData(FeedbackBuffer, region.Offset, RegionBytes, pin.Pointer);
            lock (_poolLock)
                for (int slot = 0; slot < ChunkPoolSize; slot++)
                {
                    _wanted[region.RegistryIndex][slot] = (byte)_feedback[slot];
                    if (ChunkPool[slot] is not { } chunk) continue;
                    int level = _wanted.Max(wanted => wanted[slot]);
                    if (level > 0 && level != chunk.LoadedLevel) _loader.SetChunkLoadState(new(chunk, level));
                }
            Array.Clear(_feedback);
            GL.NamedBufferSubData(FeedbackBuffer, region.Offset, RegionBytes, pin.Pointer);
        }
        region.Fence = IntPtr.Zero;
        region.Pending = false;
    }

    static ChunkUniformData Record(PoolChunk chunk)
    {
        uint Brick(int i) => i < chunk.Bricks.Length ? chunk.Bricks[i] : 0u;
        return new()
        {
            OriginX = chunk.Origin.X, OriginY = chunk.Origin.Y, OriginZ = chunk.Origin.Z, RegisteredEffects = chunk.RegisteredEffects,
            Level = (uint)Math.Max(chunk.LoadedLevel, 0), VoxelCount = (uint)chunk.VoxelCount,
            Bricks01 = Brick(0) | Brick(1) << 16, Bricks23 = Brick(2) | Brick(3) << 16
        };
    }

    void UploadRecord(uint slot, ChunkUniformData record) => _glTasks.Enqueue(() =>
    {
        using GCHandleProvider pin = new(record);
        GL.NamedBufferSubData(ChunkPoolBuffer, (IntPtr)(slot * RecordBytes), RecordBytes, pin.Pointer);
    });

    internal void FreeBricks(ushort[] bricks)
    {
        lock (_poolLock) foreach (ushort brick in bricks) _freeBricks.Push(brick);
        if (bricks.Length > 0) BrickPoolSemaphore.Release(bricks.Length);
    }

    public void Dispose()
    {
        mod.CApi.Event.UnregisterRenderer(_tasksRenderer, _tasksRenderer.RenderStage);
        _tasksRenderer.Dispose();
        // Upstream first, so that no processor hands work to one already ended.
        foreach (IAsyncDisposable processor in (IAsyncDisposable[])[_visibility, _intake, _loader, _unloader])
            processor.DisposeAsync().AsTask().Wait();
        foreach (var region in FeedbackRegions)
            if (GL.IsSync(region.Fence)) GL.DeleteSync(region.Fence);
        GL.DeleteBuffers(3, [ChunkPoolBuffer, BrickBuffer, FeedbackBuffer]);
        GL.DeleteVertexArray(_voxelArray);
        ChunkPoolSemaphore.Dispose();
        BrickPoolSemaphore.Dispose();
    }
}

/*
 * Computes block face visibility for client chunks on a background queue by driving a privately
 * built game ChunkTesselator through reflection. The constructor fills the tesselator's private
 * block table, light converter and draw buffer. Queued items are keyed by chunk origin. When a
 * chunk's data is still missing, processing waits 32 ms and then hands the item to a throttled
 * background wait. That wait re-queues the item once the data appears, or drops it after 500 ms.
 */
using RenriLia.RenriLia;
using System;
using System.Linq;
using System.Reflection;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using static RenriLia.VoxelSpriteRenderer.VSRProcess;

namespace RenriLia.VoxelSpriteRenderer;

internal record struct ChunkVisibilityData(ClientChunk Chunk, Vec3i ChunkCoords, BlockPos ChunkOrigin);

internal class VisibilityProcessor : ChunkAsyncProcessor<ChunkVisibilityData>
{
    /// <summary>
    /// These private member handles are looked up once per type; a member that is not found fails
    /// only when it is used.
    /// </summary>
    public static MethodInfo ClientWorldMap_GetNeighbouringChunks = typeof(ClientWorldMap).GetMethod("GetNeighbouringChunks", BindingFlags.Instance | BindingFlags.NonPublic)!;
    public static FieldInfo ChunkTesselator_chunksNearby = typeof(ChunkTesselator).GetField("chunksNearby", BindingFlags.Instance | BindingFlags.NonPublic)!;
    public static MethodInfo ChunkTesselator_BuildExtendedChunkData = typeof(ChunkTesselator).GetMethod("BuildExtendedChunkData", BindingFlags.Instance | BindingFlags.NonPublic)!;
    public static FieldInfo ChunkTesselator_currentChunkDraw32 = typeof(ChunkTesselator).GetField("currentChunkDraw32", BindingFlags.Instance | BindingFlags.NonPublic)!;

    protected override string ProcessName => "ChunkVisibility";

    private readonly ChunkMemoryManager _memoryManager;
    private readonly ClientMain _game;
    private readonly ChunkTesselator _tesselator;
    
    /// <summary>
    /// The four permits cap concurrent load waits, and DisposeAsyncCore relies on this count.
    /// </summary>
    private readonly SemaphoreSlim _loadingThrottle = new(4);
    private readonly object _tesselatorLock = new();

    public VisibilityProcessor(ChunkMemoryManager memoryManager, ClientMain game, int maxConcurrent)
        : base(maxConcurrent)
    {
        _memoryManager = memoryManager;
        _game = game;

        _tesselator = new ChunkTesselator(_game);
        var blocksFastField = typeof(ChunkTesselator).GetField("blocksFast", BindingFlags.NonPublic | BindingFlags.Instance);
        // The tesselator shares the game's own block array; the game's Blocks must be a BlockList,
        // or this throws.
        blocksFastField!.SetValue(_tesselator, (_game.Blocks as BlockList)!.BlocksFast);

        var lightConverterField = typeof(ChunkTesselator).GetField("lightConverter", BindingFlags.Instance | BindingFlags.NonPublic)!;
        lightConverterField.SetValue(_tesselator, new Vintagestory.API.MathTools.ColorUtil.LightUtil(_game.WorldMap.BlockLightLevels, _game.WorldMap.SunLightLevels, _game.WorldMap.hueLevels, _game.WorldMap.satLevels));
        // The buffer holds one byte per block of a 32×32×32 chunk.
        ChunkTesselator_currentChunkDraw32.SetValue(_tesselator, new byte[32768]);
    }

    protected override int GetItemHash(ChunkVisibilityData data) => data.ChunkOrigin.GetHashCode();
    protected override int GetItemProcessId(ChunkVisibilityData item) => (int)BaseProcessType.VisibilityProcessing;

    public void CalculateVisibilityAndAddChunk(ChunkVisibilityData data)
    {
        // This is also the re-entry point for delayed loads, so a chunk that has become empty
        // while waiting is dropped here.
        if (data.Chunk == null || data.Chunk.Empty) return;
        Add(data);
    }

    /// <summary>
    /// Polls every 16 ms; cancelling the token ends the wait with an OperationCanceledException.
    /// </summary>
    private static async Task WaitOnLoad(ChunkVisibilityData data, CancellationToken ct)
    {
        while (data.Chunk.Data == null) await Task.Delay(16, ct);
    }

    private async Task AddWhenLoadedAsync(ChunkVisibilityData data, CancellationToken ct)
    {
        await _loadingThrottle.WaitAsync(ct);
        try
        {
            // The wait gets its own token, so the timeout can stop its polling. After 500 ms
            // without data the item is dropped, not re-queued.
            var timeoutSrc = new CancellationTokenSource();
            var wait = WaitOnLoad(data, timeoutSrc.Token);
            var timeout = Task.Delay(500);
            if (await Task.WhenAny(wait, timeout) == wait)
                CalculateVisibilityAndAddChunk(data);
            else
                timeoutSrc.Cancel();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The permit is taken before the try, so this runs only after it was acquired, and
            // each permit is returned once.
            _loadingThrottle.Release();
        }
    }

    protected override async Task ProcessItemAsync(ChunkVisibilityData data, CancellationToken ct)
    {
        if (data.Chunk.Data == null)
        {
            await Task.Delay(32, ct);
            if (data.Chunk.Data == null)
            {
                // The wait is detached, so this item finishes at once and the chunk comes back
                // later as a new queue entry.
                _ = Task.Run(() => AddWhenLoadedAsync(data, ct));
                return;
            }
        }
        CalculateChunkVisibility(data.Chunk, data.ChunkCoords, data.ChunkOrigin);
    }

    private void CalculateChunkVisibility(ClientChunk chunk, Vec3i chunkCoords, BlockPos chunkOrigin)
    {
        byte[] visibility = new byte[32768];

        // Holds the 3×3×3 neighbourhood of chunks, including the chunk itself.
        ClientChunk[] chunksNearby = new ClientChunk[27];
        ClientWorldMap_GetNeighbouringChunks.Invoke(_game.WorldMap, [chunksNearby, chunkCoords.X, chunkCoords.Y, chunkCoords.Z]);

        // The lock is needed because all three steps use fields of the one shared tesselator.
        // Without it, a concurrent item could replace chunksNearby between steps.
        lock (_tesselatorLock)
        {
            ChunkTesselator_chunksNearby.SetValue(_tesselator, chunksNearby);
            // The flag is true on the outer ring of the map in X or Z. For example, X = 0 gives
            // true, while X = Z = 5 on a 100-chunk map gives false.
            ChunkTesselator_BuildExtendedChunkData.Invoke(_tesselator, [chunk, chunkCoords.X, chunkCoords.Y, chunkCoords.Z, !(chunkCoords.X >= 1 && chunkCoords.Z >= 1 && chunkCoords.X < _game.WorldMap.ChunkMapSizeX - 1 && chunkCoords.Z < _game.WorldMap.ChunkMapSizeZ - 1), false]);
            _tesselator.CalculateVisibleFaces(false, chunkOrigin.X, chunkOrigin.Y, chunkOrigin.Z);
        }
        
    }

    public override string GetStatsString() => base.GetStatsString() + $"Loading semaphore: {_loadingThrottle.CurrentCount}";


    /// <summary>
    /// Frees the throttle after the base disposes, once the load waits (each ends within its
    /// 500 ms) have given back their permits.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        if (_disposed) return;
        await base.DisposeAsyncCore();
        // Taking all four permits waits until no load wait still holds one.
        for (int i = 0; i < 4; i++) await _loadingThrottle.WaitAsync();
        _loadingThrottle.Dispose();
    }
}

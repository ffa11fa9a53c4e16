/*
 * Queues chunk unloads through the async processor base, keyed by chunk hash with a single
 * Unloading process id. Each item removes the chunk from the memory manager's pool on the thread
 * pool, using its hash and pool index.
 */
using System;
using System.Threading.Tasks;
using static RenriLia.VoxelSpriteRenderer.VSRProcess;

namespace RenriLia.VoxelSpriteRenderer;

internal record struct ChunkUnloadData(PoolChunk Chunk);

internal class UnloadProcessor : ChunkAsyncProcessor<ChunkUnloadData>
{

    protected override string ProcessName => "ChunkUnload";
    protected override int GetItemHash(ChunkUnloadData item) => item.Chunk.ChunkHash;
    protected override int GetItemProcessId(ChunkUnloadData item) => (int)BaseProcessType.Unloading;

    private readonly ChunkMemoryManager _memoryManager;
    public UnloadProcessor(ChunkMemoryManager memoryManager, int maxConcurrent)
        : base(maxConcurrent)
        => _memoryManager = memoryManager;

    public void UnloadChunk(ChunkUnloadData data) => Add(data);

    protected override async Task ProcessItemAsync(ChunkUnloadData data, CancellationToken ct)
    {
        await Task.Run(() => _memoryManager.RemoveChunkFromPool(data.Chunk.ChunkHash, data.Chunk.ChunkPoolIndex));
    }
}

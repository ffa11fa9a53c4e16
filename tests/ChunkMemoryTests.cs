using System.Reflection;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using RenriLia.RenriLia;
using RenriLia.VoxelSpriteRenderer;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using Xunit;

namespace RenriLia.Tests;

public class ChunkMemoryTests
{
    const int Rock = 1, Glass = 4;
    static ChunkMemoryManager Manager => RenriLiaModSystem.Instance.MemoryManager;

    /// <summary>A rock row through chunk (3,2,3) (origin 96,64,96) at local y 1, z 1, x 0 to length-1.
    /// Each block shows north, south, up and down (53); the first also west (8), the last east (2).</summary>
    static void RockRow(ClientMain game, int length = 32)
    {
        for (int x = 0; x < 32; x++) game.SetBlock(96 + x, 65, 97, x < length ? Rock : 0);
    }

    /// <summary>The row's level 3 voxels, sorted: one per four-block cell, its corner (x) and its faces from bit 26.</summary>
    static IEnumerable<uint> RowVoxels(int length) =>
        Enumerable.Range(0, (length + 3) / 4).Select(cell => (uint)(cell * 4) | (uint)(53 | (cell == 0 ? 8 : 0) | (cell == (length - 1) / 4 ? 2 : 0)) << 26).Order();

    static ChunkUniformData Record(uint slot)
    {
        lock (GLDevice.Gate) return MemoryMarshal.Cast<byte, ChunkUniformData>(GLDevice.Buffers[Manager.ChunkPoolBuffer])[(int)slot];
    }

    static uint[] BrickVoxels(ChunkUniformData record)
    {
        lock (GLDevice.Gate) return [.. MemoryMarshal.Cast<byte, uint>(GLDevice.Buffers[Manager.BrickBuffer]).Slice((int)(record.Bricks01 & 0xFFFF) * 1024, (int)record.VoxelCount)];
    }

    static void Until(ClientMain game, Func<bool> done)
    {
        for (int frame = 0; frame < 300 && !done(); frame++, Thread.Sleep(10)) game.RenderFrame(0.016f);
        Assert.True(done(), "the chunk work did not settle");
    }

    /// <summary>Renders until a chunk at the origin (other than previous) has its loaded level on the GPU.</summary>
    static (PoolChunk Chunk, ChunkUniformData Record) Loaded(ClientMain game, int x, int y, int z, PoolChunk previous = null)
    {
        PoolChunk chunk = null;
        Until(game, () => (chunk = Manager.ChunkPool.FirstOrDefault(c => c != null && c != previous && (c.Origin.X, c.Origin.Y, c.Origin.Z) == (x, y, z))) is { LoadedLevel: 3, VoxelCount: > 0 }
            && Record(chunk.ChunkPoolIndex).VoxelCount == chunk.VoxelCount);
        return (chunk, Record(chunk.ChunkPoolIndex));
    }

    [Fact]
    public void ChunksReachTheBrickBufferAtTheirFirstLevel()
    {
        using var game = TestHost.Start();
        RockRow(game);
        game.TesselateChunks();
        var (row, record) = Loaded(game, 96, 64, 96);
        Assert.Equal((96, 64, 96, 15, 3u), (record.OriginX, record.OriginY, record.OriginZ, record.RegisteredEffects, record.Level));
        Assert.Equal(RowVoxels(32), BrickVoxels(record).Order());
        // Level 0 counts its one root entry, though block 0 is empty.
        Assert.Equal(1, row.LODCount[0]);

        // Feedback that region 0 wants level 5 (as the culling pass writes it) loads the row's 32 blocks in place of its cells.
        lock (GLDevice.Gate) MemoryMarshal.Cast<byte, uint>(GLDevice.Buffers[Manager.FeedbackBuffer].AsSpan())[(int)row.ChunkPoolIndex] = 5;
        Manager.DispatchProcessing(Manager.FeedbackRegions[0]);
        Until(game, () => Record(row.ChunkPoolIndex).Level == 5);
        Assert.Equal(32u, Record(row.ChunkPoolIndex).VoxelCount);
        Assert.Contains(32 + 1024 | 61u << 26, BrickVoxels(Record(row.ChunkPoolIndex)));
        Assert.Equal(ChunkMemoryManager.BrickPoolSize - 1, Manager.BrickPoolSemaphore.CurrentCount);

        // A chunk the game holds before a manager starts comes through the visibility pass instead.
        game.SetBlock(160 + 9, 64 + 9, 96 + 9, Rock);
        RenriLiaModSystem.Instance.StartMemoryManager(2);
        Assert.Equal(RowVoxels(32), BrickVoxels(Loaded(game, 96, 64, 96).Record).Order());
        // Its one rock at 9,9,9 shows all six faces from the cell at 8,8,8.
        Assert.Equal([8u + 32 * 8 + 1024 * 8 | 63u << 26], BrickVoxels(Loaded(game, 160, 64, 96).Record));
    }

    [Fact]
    public void IntakeSummarisesEveryLevel()
    {
        using var game = TestHost.Start();
        RenriLiaModSystem.Instance.ModSettings.TerrainShadowTransparent = false;
        RockRow(game);
        game.SetBlock(96 + 20, 64 + 20, 96 + 20, Glass);
        // Block 0, a rock showing all six faces, shares the row's first cell at every level.
        game.SetBlock(96, 64, 96, Rock);
        game.TesselateChunks();
        var chunk = Loaded(game, 96, 64, 96).Chunk;

        // Every level holds the row's cells and block 0's faces without its block bit; the glass is
        // in none, as transparent blocks are left out.
        Assert.Equal([1, 2, 4, 8, 16, 33], chunk.LODCount);
        Assert.Equal([63], chunk.LODData[0]);
        for (int level = 1; level < 5; level++)
        {
            int size = 32 >> level;
            var expected = Enumerable.Range(0, 32 / size).ToDictionary(cell => (uint)(cell * size), cell => (byte)(cell == 0 ? 63 : 53 | (cell == 32 / size - 1 ? 2 : 0)));
            Assert.Equal(expected, Enumerable.Range(0, chunk.LODData[level].Length).Where(i => chunk.LODData[level][i] != 0)
                .ToDictionary(i => Manager.OctToBlock[i], i => chunk.LODData[level][i]));
        }
    }

    [Fact]
    public void ALoadRequestMeetingARunningOneOfItsChunkIsDroppedOnlyAsADuplicate()
    {
        using var game = TestHost.Start();
        string LoaderStats() => ((LoadingProcessor)typeof(ChunkMemoryManager).GetField("_loader", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Manager)).GetStatsString();
        // With no bricks free, the row's first level stays loading.
        int held = 0;
        while (Manager.BrickPoolSemaphore.Wait(0)) held++;
        RockRow(game);
        game.TesselateChunks();
        Until(game, () => LoaderStats().Contains("InFlight 1 "));
        var row = Manager.ChunkPool.First(c => c != null);

        // Feedback asks for that level again, then for level 5. Each request is met before the
        // bricks come free: the repeated one gives back its worker slot, the level 5 one waits in its.
        foreach (uint level in (uint[])[3, 5])
        {
            lock (GLDevice.Gate) MemoryMarshal.Cast<byte, uint>(GLDevice.Buffers[Manager.FeedbackBuffer].AsSpan())[(int)row.ChunkPoolIndex] = level;
            Manager.DispatchProcessing(Manager.FeedbackRegions[0]);
            game.RenderFrame(0.016f);
            Until(game, () => LoaderStats().Contains($"Processing throttle {(level == 3 ? 3 : 2)}  InFlight 1  Channel 0 "));
        }
        Manager.BrickPoolSemaphore.Release(held);
        Until(game, () => Record(row.ChunkPoolIndex).Level == 5);
        Assert.Equal(32u, Record(row.ChunkPoolIndex).VoxelCount);
        // The repeated request gave back its worker slot.
        Until(game, () => LoaderStats().Contains("Processing throttle 4 "));
    }

    [Fact]
    public void ChunkTesselatedAgainReplacesItsEntryAndDisposeEndsTheProcessors()
    {
        var game = TestHost.Start();
        RockRow(game);
        game.TesselateChunks();
        var old = Loaded(game, 96, 64, 96).Chunk;

        RockRow(game, 28);
        game.TesselateChunks();
        var (chunk, record) = Loaded(game, 96, 64, 96, old);
        Until(game, () => Manager.ChunkPool[old.ChunkPoolIndex] == null && Record(old.ChunkPoolIndex).Equals(default(ChunkUniformData)));
        Assert.Equal(RowVoxels(28), BrickVoxels(record).Order());
        Assert.Equal([chunk], Manager.ChunkPool.Where(c => c != null));
        // The old chunk's slot and brick are free again.
        Assert.Equal(ChunkMemoryManager.ChunkPoolSize - 1, Manager.ChunkPoolSemaphore.CurrentCount);
        Assert.Equal(ChunkMemoryManager.BrickPoolSize - 1, Manager.BrickPoolSemaphore.CurrentCount);

        int chunkPoolBuffer = Manager.ChunkPoolBuffer;
        game.Dispose();
        Assert.False(GLDevice.Buffers.ContainsKey(chunkPoolBuffer));
        lock (game.Logger.Entries)
        {
            Assert.Equal(4, game.Logger.Entries.Count(e => e.Message.EndsWith("threads completed gracefully.")));
            Assert.DoesNotContain(game.Logger.Entries, e => e.Type == EnumLogType.Error || e.Message.Contains("[ChannelProcessor]"));
        }
    }
}

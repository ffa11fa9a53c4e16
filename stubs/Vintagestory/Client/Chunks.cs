// Stand-in for the game's chunk classes (Vintagestory.Client.NoObf, Vintagestory.Common): the world map, the tesselator's face culling, the chunk renderer.
using System.Collections.ObjectModel;
using System.Numerics;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Common
{
    /// <summary>The game's blocks; BlocksFast is indexed by block id.</summary>
    public class BlockList(Block[] blocks) : ReadOnlyCollection<Block>(blocks)
    {
        public Block[] BlocksFast => blocks;
    }
}

namespace Vintagestory.Client.NoObf
{
    public class ClientChunk(int chunkX, int chunkY, int chunkZ)
    {
        internal readonly int X = chunkX, Y = chunkY, Z = chunkZ;
        /// <summary>Whether it needs tesselating again.</summary>
        internal bool Dirty;
        public ChunkData Data { get; set; } = new();
        /// <summary>True while it holds air only.</summary>
        public bool Empty { get; set; } = true;
        /// <summary>Faces the last tesselation found exposed, of liquids and of the other blocks.</summary>
        public int LiquidFaces { get; internal set; }
        public int OpaqueFaces { get; internal set; }
    }

    public class ClientWorldMap(int chunkMapSizeX, int chunkMapSizeY, int chunkMapSizeZ)
    {
        readonly ClientChunk[] chunks = new ClientChunk[chunkMapSizeX * chunkMapSizeY * chunkMapSizeZ];

        public int ChunkMapSizeX => chunkMapSizeX;
        public int ChunkMapSizeZ => chunkMapSizeZ;
        /// <summary>Brightness of each light level 0..31, for block light and sun light.</summary>
        public float[] BlockLightLevels { get; } = [.. Enumerable.Range(0, 32).Select(i => MathF.Pow(0.86f, 31 - i))];
        public float[] SunLightLevels { get; } = [.. Enumerable.Range(0, 32).Select(i => MathF.Pow(0.9f, 31 - i))];
        /// <summary>The hues and saturations a light block's 3-bit hue/sat indices stand for.</summary>
        public int[] hueLevels { get; } = [.. Enumerable.Range(0, 8).Select(i => i * 32)];
        public int[] satLevels { get; } = [.. Enumerable.Range(0, 8).Select(i => i * 36)];

        /// <summary>Every chunk that holds data, with its chunk coordinates.</summary>
        public IEnumerable<(Vec3i Coords, ClientChunk Chunk)> LoadedChunks() => chunks.Where(c => c != null).Select(c => (new Vec3i(c.X, c.Y, c.Z), c));

        bool Inside(int cx, int cy, int cz) => cx >= 0 && cy >= 0 && cz >= 0 && cx < chunkMapSizeX && cy < chunkMapSizeY && cz < chunkMapSizeZ;
        int Index(int cx, int cy, int cz) => (cy * chunkMapSizeZ + cz) * chunkMapSizeX + cx;

        public ClientChunk GetChunk(int chunkX, int chunkY, int chunkZ) => Inside(chunkX, chunkY, chunkZ) ? chunks[Index(chunkX, chunkY, chunkZ)] : null;

        internal ClientChunk GetOrCreateChunk(int chunkX, int chunkY, int chunkZ) =>
            chunks[Index(chunkX, chunkY, chunkZ)] ??= new ClientChunk(chunkX, chunkY, chunkZ);

        /// <summary>Fills chunks[dx*9 + dy*3 + dz] (d = -1..1 mapped to 0..2) with the 3x3x3 chunks around
        /// this one, itself at 13; null where there is none.</summary>
        internal void GetNeighbouringChunks(ClientChunk[] chunks, int chunkX, int chunkY, int chunkZ)
        {
            for (int dx = 0; dx < 3; dx++)
                for (int dy = 0; dy < 3; dy++)
                    for (int dz = 0; dz < 3; dz++)
                        chunks[dx * 9 + dy * 3 + dz] = GetChunk(chunkX + dx - 1, chunkY + dy - 1, chunkZ + dz - 1);
        }
    }

    /// <summary>Finds which faces of a chunk's blocks are exposed. Face bits: 1 north (-z), 2 east (+x),
    /// 4 south (+z), 8 west (-x), 16 up (+y), 32 down (-y).</summary>
    public class ChunkTesselator
    {
        const int Ext = 34;
        // Offsets in the extended data (x + 34*y + 34*34*z) to the neighbour behind each face bit.
        static readonly int[] faceOffsets = [-Ext * Ext, 1, Ext * Ext, -1, Ext, -Ext];

        readonly ClientMain game;
        Block[] blocksFast;
        ColorUtil.LightUtil lightConverter;
        ClientChunk[] chunksNearby = new ClientChunk[27];
        /// <summary>Face bits of each block of the chunk, index x + 32*y + 1024*z.</summary>
        byte[] currentChunkDraw32;
        /// <summary>Block ids of the chunk plus a one-block border from its neighbours.</summary>
        readonly int[] currentChunkBlocksExt = new int[Ext * Ext * Ext];

        public ChunkTesselator(ClientMain game)
        {
            this.game = game;
            blocksFast = ((BlockList)game.Blocks).BlocksFast;
            lightConverter = new(game.WorldMap.BlockLightLevels, game.WorldMap.SunLightLevels, game.WorldMap.hueLevels, game.WorldMap.satLevels);
            currentChunkDraw32 = new byte[32768];
        }

        /// <summary>Missing neighbours read as air.</summary>
        void BuildExtendedChunkData(ClientChunk chunk, int chunkX, int chunkY, int chunkZ, bool atMapEdge, bool skipChunkCenter)
        {
            int i = 0;
            for (int z = -1; z <= 32; z++)
                for (int y = -1; y <= 32; y++)
                    for (int x = -1; x <= 32; x++)
                    {
                        ClientChunk source = chunksNearby[(x >> 5) * 9 + (y >> 5) * 3 + (z >> 5) + 13];
                        currentChunkBlocksExt[i++] = source?.Data?.Blocks[(x & 31) + 32 * (y & 31) + 1024 * (z & 31)] ?? 0;
                    }
        }

        /// <summary>skipChunkCenter: only the blocks on the chunk's outer layer are recalculated.</summary>
        public bool CalculateVisibleFaces(bool skipChunkCenter, int baseX, int baseY, int baseZ)
        {
            bool visible = false;
            for (int index = 0; index < 32768; index++)
            {
                int x = index & 31, y = (index >> 5) & 31, z = index >> 10;
                if (skipChunkCenter && x > 0 && y > 0 && z > 0 && x < 31 && y < 31 && z < 31) continue;
                int extIndex = ((z + 1) * Ext + y + 1) * Ext + x + 1;
                Block block = blocksFast[currentChunkBlocksExt[extIndex]];
                int flags = 0;
                if (block.DrawType != EnumDrawType.Empty)
                {
                    for (int face = 0; face < 6; face++)
                        if (!blocksFast[currentChunkBlocksExt[extIndex + faceOffsets[face]]].AllSidesOpaque) flags |= 1 << face;
                    // Liquids show only their surface.
                    if (block.DrawType == EnumDrawType.Liquid) flags &= 16;
                }
                currentChunkDraw32[index] = (byte)flags;
                visible |= flags != 0;
            }
            return visible;
        }

        /// <summary>The game's path for a changed chunk: neighbours, extended data, faces, then face counts.</summary>
        internal void Tesselate(ClientChunk chunk)
        {
            ClientWorldMap map = game.WorldMap;
            map.GetNeighbouringChunks(chunksNearby, chunk.X, chunk.Y, chunk.Z);
            bool atMapEdge = chunk.X == 0 || chunk.Z == 0 || chunk.X == map.ChunkMapSizeX - 1 || chunk.Z == map.ChunkMapSizeZ - 1;
            BuildExtendedChunkData(chunk, chunk.X, chunk.Y, chunk.Z, atMapEdge, false);
            chunk.LiquidFaces = chunk.OpaqueFaces = 0;
            if (!CalculateVisibleFaces(false, chunk.X * 32, chunk.Y * 32, chunk.Z * 32)) return;
            for (int index = 0; index < 32768; index++)
            {
                int faces = BitOperations.PopCount(currentChunkDraw32[index] & 63u);
                if (blocksFast[chunk.Data.Blocks[index]].DrawType == EnumDrawType.Liquid) chunk.LiquidFaces += faces;
                else chunk.OpaqueFaces += faces;
            }
        }
    }

    /// <summary>Draws the tesselated chunks: two triangles per exposed face.</summary>
    public class ChunkRenderer(ClientMain game)
    {
        float waterStillCounter;

        internal void RenderOpaque(float deltaTime)
        {
            ShaderProgram program = game.ShaderPrograms["chunkopaque"];
            program.Use();
            foreach (var (_, chunk) in game.WorldMap.LoadedChunks())
                if (chunk.OpaqueFaces > 0) GL.DrawArrays(PrimitiveType.Triangles, 0, chunk.OpaqueFaces * 6);
            program.Stop();
        }

        public void RenderOIT(float deltaTime)
        {
            var program = (ShaderProgramChunkliquid)game.ShaderPrograms["chunkliquid"];
            program.Use();
            program.WaterStillCounter = waterStillCounter += deltaTime;
            foreach (var (_, chunk) in game.WorldMap.LoadedChunks())
                if (chunk.LiquidFaces > 0) GL.DrawArrays(PrimitiveType.Triangles, 0, chunk.LiquidFaces * 6);
            program.Stop();
        }
    }
}

/*
 * Checks the render horizon effect through the recorded GL device. While terrain shadows are on,
 * neither of the horizon's programs issues a call, even as the chunk pool fills. Once shadows are
 * off, each frame dispatches the culling compute pass over the whole pool and then draws points
 * into the horizon framebuffer, in that order. A second test starts with the horizon disabled in
 * the config file and checks that disposal still ends every worker thread without errors. Private
 * members are read by reflection, so the field names here must track the mod's code.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using RenriLia.Effects;
using RenriLia.RenriLia;
using RenriLia.VoxelSpriteRenderer;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Xunit;

namespace RenriLia.Tests;

public class RenderHorizonTests
{
    /// <summary>
    /// Reads a private instance field by name; for a wrong name GetField returns null, so a renamed
    /// field shows up as a NullReferenceException rather than as an assertion.
    /// </summary>
    static object Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    [Fact]
    public void HorizonCullsAndDrawsThePoolOnlyWhileTerrainShadowsAreOff()
    {
        GLDevice.Reset();
        using var game = TestHost.Start();
        // A hilly floor over four chunks.
        for (int x = 0; x < 64; x++)
            for (int z = 0; z < 64; z++)
                for (int y = 0; y <= 2 + (x * z % 7); y++) game.SetBlock(x, y, z, 1);
        // Builds the chunk meshes; the pool fills only later, over the frames below.
        game.TesselateChunks();

        var mod = RenriLiaModSystem.Instance;
        var horizon = Field(mod, "_renderHorizonEffect");
        // Looks the field up again on every call, so the comparison after the loop sees any
        // program object that replaced the first one.
        int Id(string program) => ((ShaderProgramBase)Field(Field(mod, "_renderHorizonEffect"), program)).ProgramId;
        int culling = Id("_chunkCommandProcessorProgram"), draw = Id("_horizonProgram");
        int pooled = 0;
        // The pool fills from the processors' tasks; terrain shadows (on by default) cull it meanwhile,
        // and the horizon, enabled after the first frame, stays idle.
        for (int frame = 0; frame < 500 && (frame < 3 || pooled < 4); frame++)
        {
            // Cleared each frame so the check below sees only this frame's calls.
            GLDevice.Calls.Clear();
            game.RenderFrame(0.016f);
            Assert.DoesNotContain(GLDevice.Calls, c => c.Program == culling || c.Program == draw);
            // Reinterprets the pool buffer's bytes as ChunkUniformData records and counts the
            // slots with any registered effect; it is read under GLDevice.Gate because the
            // processors' tasks fill the pool off the test thread.
            lock (GLDevice.Gate)
                pooled = MemoryMarshal.Cast<byte, ChunkUniformData>(GLDevice.Buffers[mod.MemoryManager.ChunkPoolBuffer]).ToArray().Count(r => r.RegisteredEffects != 0);
            // Gives those tasks time between frames; the loop ends after 500 frames, or once at
            // least three frames have run and four slots are filled.
            Thread.Sleep(10);
        }
        // The 64 by 64 floor covers four chunk columns, hence four records.
        Assert.Equal(4, pooled);
        // Still the same, enabled programs: nothing reloaded them behind the checks.
        Assert.Equal((culling, draw), (Id("_chunkCommandProcessorProgram"), Id("_horizonProgram")));
        Assert.True((bool)Field(horizon, "_enabled"));
        // A dispatch did happen, and by the check above it came from some other program than the
        // horizon's two.
        Assert.Contains(GLDevice.Calls, c => c.Name == "DispatchCompute");

        mod.ModSettings.TerrainShadowsEnabled = false;
        var fbo = ((FrameBufferRef[])Field(horizon, "_framebuffers"))[(int)EnumShadowEffectsFBO.RenderHorizon];
        int primaryColor = game.Api.Render.FrameBuffers[(int)EnumFrameBuffer.Primary].ColorTextureIds[0];
        // The horizon framebuffer draws straight into the primary framebuffer's first colour
        // texture while keeping its own depth texture.
        Assert.Equal(primaryColor, GLDevice.Framebuffers[fbo.FboId][FramebufferAttachment.ColorAttachment0]);
        Assert.Equal(fbo.DepthTextureId, GLDevice.Framebuffers[fbo.FboId][FramebufferAttachment.DepthAttachment]);
        for (int frame = 0; frame < 3; frame++)
        {
            GLDevice.Calls.Clear();
            game.RenderFrame(0.016f);
            // One pass over every pool slot with the horizon's feedback region, then the point draw.
            var dispatch = Assert.Single(GLDevice.Calls, c => c.Program == culling);
            Assert.Equal("DispatchCompute", dispatch.Name);
            // One work group per 64 pool slots, rounded up: a pool of 100 slots would give (100 +
            // 63) / 64 = 2 groups.
            Assert.Equal(new object[] { (ChunkMemoryManager.ChunkPoolSize + 63) / 64, 1, 1 }, dispatch.Args);
            // Storage binding 1 holds the chunk pool, and binding 2 starts at feedback region 1 of
            // the memory manager.
            Assert.Equal(mod.MemoryManager.ChunkPoolBuffer, GLDevice.IndexedBuffers[(BufferRangeTarget.ShaderStorageBuffer, 1)].Buffer);
            Assert.Equal(mod.MemoryManager.FeedbackRegions[1].Offset, GLDevice.IndexedBuffers[(BufferRangeTarget.ShaderStorageBuffer, 2)].Offset);
            var points = Assert.Single(GLDevice.Calls, c => c.Program == draw);
            Assert.Equal("MultiDrawArraysIndirectCount", points.Name);
            Assert.Equal(PrimitiveType.Points, points.Args[0]);
            Assert.Equal(fbo.FboId, points.Framebuffer);
            // The culling dispatch is recorded before the point draw within the same frame.
            Assert.True(GLDevice.Calls.IndexOf(dispatch) < GLDevice.Calls.IndexOf(points));
        }
        Assert.Equal(new double[] { 0, 1.7, 0 }, GLDevice.GetUniform(draw, "cameraToOrigin"));
        Assert.NotNull(GLDevice.GetUniform(draw, "mvpMatrix"));
        Assert.Empty(TestHost.Errors(game));
    }

    [Fact]
    public void HorizonOffInTheConfigFileAtStartStillDisposesCleanly()
    {
        // A fresh temporary data folder holds the config, so the horizon is off from the file read
        // at start.
        var dataPath = Directory.CreateTempSubdirectory("vsclient").FullName;
        Directory.CreateDirectory(Path.Combine(dataPath, "ModConfig"));
        File.WriteAllText(Path.Combine(dataPath, "ModConfig", "renrilia.json"), "{ \"RenderHorizonEnabled\": false }");
        var game = TestHost.Start(dataPath);
        game.SetBlock(0, 0, 0, 1);
        game.TesselateChunks();
        // Three frames take the effects through their first-frame setup before disposal.
        for (int frame = 0; frame < 3; frame++) game.RenderFrame(0.016f);

        // No using here: disposal is the step under test, and the log is read after it.
        game.Dispose();
        lock (game.Logger.Entries)
            Assert.Equal(4, game.Logger.Entries.Count(e => e.Message.EndsWith("threads completed gracefully.")));
        Assert.Empty(TestHost.Errors(game));
    }
}

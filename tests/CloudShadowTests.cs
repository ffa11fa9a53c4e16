using System.Reflection;
using FluffyClouds;
using OpenTK.Graphics.OpenGL;
using RenriLia.RenriLia;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Xunit;

namespace RenriLia.Tests;

public class CloudShadowTests
{
    /// <summary>The newest program with a shader whose source holds the text.</summary>
    static int ProgramWith(string text) =>
        GLDevice.Programs.Where(p => p.Value.Any(s => GLDevice.ShaderSources.GetValueOrDefault(s, "").Contains(text))).Max(p => p.Key);

    static CloudRendererMap Map(ClientMain game) => (CloudRendererMap)typeof(FluffyCloudsModSystem)
        .GetField("map", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game.Api.ModLoader.GetModSystem<FluffyCloudsModSystem>());

    /// <summary>What the patched fog-and-light uniforms get when the game uses a program that includes it.</summary>
    static object FogAndLight(ClientMain game, string name)
    {
        var program = game.ShaderPrograms["chunkopaque"];
        program.Use();
        program.Stop();
        return GLDevice.GetUniform(program.ProgramId, name);
    }

    static int[] Args(GLCall call) => call.Args.Cast<int>().ToArray();

    static void AssertVec(float[] expected, object actual)
    {
        var values = (float[])actual;
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], values[i], 3);
    }

    /// <summary>
    /// The wind is frozen so the test moves it. The player stands more than 10 tiles from where the
    /// effect starts counting, so its first update recentres: the origin becomes minus half the map
    /// and the map is refreshed at once. The second frame is that first update.
    /// </summary>
    static ClientMain StartRecentred()
    {
        var game = TestHost.Start();
        game.Calendar.SpeedOfTime = 0;
        game.EntityPlayer.Pos.XYZ = new Vec3d(2000, 118.3, 2000);
        GLDevice.Calls.Clear();
        game.RenderFrame(0.016f);
        game.RenderFrame(0.016f);
        return game;
    }

    [Fact]
    public void RefreshFramesRunThePassesAndFogAndLightFollowsTheCloudspaceOrigin()
    {
        using var game = StartRecentred();
        var map = Map(game);
        var settings = RenriLiaModSystem.Instance.ModSettings;
        int mip = ProgramWith("imageSize(cloudmap)"), march = ProgramWith("cloudShadowMarch"), blur = ProgramWith("uniform vec2 readOffset;");
        // A tile length of 41 (view distance 256) is the smallest tier: 64 wide mip, 4 + 1 groups.
        Assert.Equal(41, map.CloudTileLength);
        Assert.Equal(new[] { new[] { 4, 4, 1 }, [1, 1, 1] }, GLDevice.Calls.Where(c => c.Name == "DispatchCompute" && c.Program == mip).Select(Args));
        Assert.Null(FogAndLight(game, "cloudspaceOrigin"));
        Assert.Equal(0, FogAndLight(game, "cloudshadowsEnabled"));

        settings.CloudShadowStyle = 0;
        settings.CloudShadowMax = 0.25f;
        GLDevice.Calls.Clear();
        game.RenderFrame(0.016f);
        // The march covers the 164 texel map in groups of 4, then the two blur passes draw.
        Assert.Equal([48, 48, 1], Args(Assert.Single(GLDevice.Calls, c => c.Name == "DispatchCompute" && c.Program == march)));
        Assert.Equal(2, GLDevice.Calls.Count(c => c.Name == "DrawArrays" && c.Program == blur));
        Assert.Equal(164, GLDevice.Textures[GLDevice.ImageUnits[2]].Width);
        Assert.Equal(map.TextureMap, GLDevice.ImageUnits[0]);

        // y: the cloud base (200) over the eye (118.3 + 1.7), dropped by one tile (50).
        AssertVec([-20.5f, 30f, -20.5f], FogAndLight(game, "cloudspaceOrigin"));
        Assert.Equal(1, FogAndLight(game, "cloudshadowsEnabled"));
        Assert.Equal(0, FogAndLight(game, "cloudShadowStyle"));
        Assert.Equal(0.25f, FogAndLight(game, "cloudShadowMax"));
        Assert.Equal(41, FogAndLight(game, "cloudmapSize"));
        Assert.Equal(50, FogAndLight(game, "cloudTileSize"));
        // The lit shaders compare depths on the scale the march wrote with.
        string[] scale = ["cloudStart", "cloudRange", "cloudshadowK"];
        Assert.Equal(new[] { 4f, 5f, 10f }, scale.Select(n => (float)FogAndLight(game, n)));
        Assert.Equal(new[] { 4f, 5f, 10f }, scale.Select(n => (float)GLDevice.GetUniform(march, n)));

        // The wind carries the origin 10 blocks (0.2 tiles) along, the player's 25 and -75 blocks
        // (0.5 and -1.5 tiles) move it back; both stay within one map length.
        map.windOffsetX = 10;
        game.EntityPlayer.Pos.XYZ = new Vec3d(2025, 118.3, 1925);
        game.RenderFrame(0.016f);
        AssertVec([-20.8f, 30f, -19f], FogAndLight(game, "cloudspaceOrigin"));
        // A teleport as far the other way recentres as well: the origin is back at minus half the map.
        game.EntityPlayer.Pos.XYZ = new Vec3d(-2000, 118.3, -2000);
        game.RenderFrame(0.016f);
        AssertVec([-20.5f, 30f, -20.5f], FogAndLight(game, "cloudspaceOrigin"));

        settings.CloudShadowsEnabled = false;
        Assert.Equal(0, FogAndLight(game, "cloudshadowsEnabled"));
        settings.CloudShadowsEnabled = true;
        Assert.Equal(1, FogAndLight(game, "cloudshadowsEnabled"));

        // Shadow quality 0 reloads the shaders; the new march never runs, so its uniforms stay unready.
        game.Settings.Int.Set("shadowMapQuality", 0);
        GLDevice.Calls.Clear();
        for (int i = 0; i < 15; i++) game.RenderFrame(0.016f);
        (mip, march) = (ProgramWith("imageSize(cloudmap)"), ProgramWith("cloudShadowMarch"));
        Assert.DoesNotContain(GLDevice.Calls, c => c.Name == "DispatchCompute" && (c.Program == mip || c.Program == march));
        Assert.Equal(0, FogAndLight(game, "cloudshadowsEnabled"));
        Assert.Empty(TestHost.Errors(game));
    }

    [Fact]
    public void AWindOffsetWrappingPastATileMovesTheOriginOnAndShiftsTheReadOffsetByATile()
    {
        using var game = StartRecentred();
        var map = Map(game);
        int blur = ProgramWith("uniform vec2 readOffset;");
        map.windOffsetX = 49.85;
        game.RenderFrame(0.016f);
        game.RenderFrame(0.016f);
        float before = ((float[])FogAndLight(game, "cloudspaceOrigin"))[0];
        AssertVec([0f, 0f], GLDevice.GetUniform(blur, "readOffset"));

        // One second of wind (0.3 blocks) takes the cloud mod past its tile: its offset wraps to 0.15
        // and its tiles move by one.
        game.Calendar.SpeedOfTime = 1;
        game.RenderFrame(1f);
        game.Calendar.SpeedOfTime = 0;
        game.RenderFrame(0.016f);
        Assert.Equal(0.15, map.windOffsetX, 3);
        Assert.Equal(before + 0.3f / 50, ((float[])FogAndLight(game, "cloudspaceOrigin"))[0], 4);
        AssertVec([-1f / 41, 0f], GLDevice.GetUniform(blur, "readOffset"));
    }

    [Fact]
    public void ACloudTickAdvancesAtMostOneSecondAndARebuiltMapResizesTheShadowMaps()
    {
        using var game = StartRecentred();
        var map = Map(game);
        // 100 s at the game's 60x speed would be 1800 blocks; the patch keeps dt at 1 (0.3 blocks).
        game.Calendar.SpeedOfTime = 60;
        map.windOffsetX = 0;
        map.CloudTick(100f);
        Assert.Equal(0.3, map.windOffsetX, 5);
        map.CloudTick(0.01f);
        Assert.Equal(0.48, map.windOffsetX, 5);

        // View distance 512 rebuilds the cloud map at 81 tiles, a new texture in the middle tier.
        int oldTexture = map.TextureMap;
        game.Settings.Int.Set("viewDistance", 512);
        game.RenderFrame(0.016f);
        Assert.Equal(81, map.CloudTileLength);
        Assert.NotEqual(oldTexture, map.TextureMap);
        Assert.Equal(map.TextureMap, GLDevice.ImageUnits[0]);
        Assert.Equal(128, GLDevice.Textures[GLDevice.ImageUnits[1]].Width);
        Assert.Equal(324, GLDevice.Textures[GLDevice.ImageUnits[2]].Width);
        Assert.Empty(TestHost.Errors(game));
    }
}

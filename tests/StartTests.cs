/*
 * Starts the client with the mod and checks the startup path. Every Harmony patch method found by
 * attribute must be applied under the mod id, the named renderers must be registered at their
 * stages, and frames must render without errors. On an OpenGL context older than 4.6, the mod must
 * run without its memory manager and log a single warning. Reload requests made within one frame
 * must merge into one renderer that rebuilds only the requested effects on the next frame.
 */
using FluffyClouds;
using HarmonyLib;
using RenriLia.RenriLia;
using RenriLia.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using Xunit;

namespace RenriLia.Tests;

public class StartTests
{
    /// <summary>
    /// Lists the profiling names of the mod's own renderer type at a stage, leaving out the game's
    /// renderers.
    /// </summary>
    static IEnumerable<string> Renderers(ClientMain game, EnumRenderStage stage) =>
        ((ClientCoreAPI)game.Api).Renderers(stage).OfType<SydanexRenderer>().Select(r => r.ProfilingName);

    [Fact]
    public void StartAppliesPatchesRegistersRenderersAndRendersAFrame()
    {
        using var game = TestHost.Start();
        Assert.True(RenriLiaModSystem.Instance.ClientStarted);

        // Every patch method of every patch class reached its target under the mod id.
        var patchClasses = typeof(RenriLiaModSystem).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatchCategory), false).Length > 0).ToList();
        // Pins the number of patch classes, so adding or removing one means changing this number.
        Assert.Equal(7, patchClasses.Count);
        foreach (var patchClass in patchClasses)
        {
            // The class-level HarmonyPatch attribute gives the target type; each method-level one
            // gives a method name on that type.
            var target = ((HarmonyPatch)patchClass.GetCustomAttributes(typeof(HarmonyPatch), false)[0]).info.declaringType;
            foreach (var method in patchClass.GetMethods().Where(m => m.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
            {
                var name = ((HarmonyPatch)method.GetCustomAttributes(typeof(HarmonyPatch), false)[0]).info.methodName;
                // DeclaredMethod looks only at methods declared on the target type itself;
                // GetPatchInfo returns null for an unpatched method, which the message then
                // reports.
                var info = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(target, name));
                Assert.True(info != null && info.Owners.Contains("renrilia"), $"{target.Name}.{name} is not patched");
            }
        }

        Assert.Contains("sydanex:waterrender", Renderers(game, EnumRenderStage.AfterOIT));
        Assert.Contains("sydanex:cloudshadowmap", Renderers(game, EnumRenderStage.Before));
        Assert.Contains("sydanex:shadowmapdraw", Renderers(game, EnumRenderStage.Before));
        Assert.Contains("sydanex:horizondraw", Renderers(game, EnumRenderStage.AfterOIT));
        Assert.Contains("sydanex:memorymanagertasks", Renderers(game, EnumRenderStage.Before));

        game.RenderFrame(1 / 60f);
        game.RenderFrame(1 / 60f);
        Assert.Empty(TestHost.Errors(game));
    }

    [Fact]
    public void BelowGL46TheModRunsWithoutTheMemoryManagerAndDisposes()
    {
        // Built by hand instead of through TestHost, so the shader version can be set before
        // Start.
        var game = new ClientMain();
        ((ClientPlatformWindows)game.Platform).GLShaderVersion = "4.30 stand-in";
        // The cloud mod is added from its own assembly, and this mod from the test output folder.
        game.AddMod(new ModInfo { ModID = "fluffyclouds", Name = "FluffyClouds" }, typeof(FluffyCloudsModSystem).Assembly);
        game.AddMod(AppContext.BaseDirectory);
        game.Start();
        game.LoadGameShaders();
        // With version 430 the memory manager is never created, yet the frame and the disposal
        // below must still succeed.
        Assert.Null(RenriLiaModSystem.Instance.MemoryManager);
        game.SetBlock(0, 0, 0, 1);
        game.TesselateChunks();
        game.RenderFrame(1 / 60f);
        game.Dispose();
        // The version notice is the only warning or error, and it reads 430 out of the version
        // string.
        Assert.Equal(["[RenriLia] The active OpenGL context is version 430 (4.30 stand-in), but version 460 is required for terrain shadows. Effect will not be loaded.\n"],
            game.Logger.Entries.Where(e => e.Type is EnumLogType.Warning or EnumLogType.Error).Select(e => e.Message));
    }

    [Fact]
    public void ReloadRequestsInOneFrameRunOnceFromTheRenderLoop()
    {
        using var game = TestHost.Start();
        game.RenderFrame(1 / 60f);
        var mod = RenriLiaModSystem.Instance;
        // Counts log lines that contain the text, read under the log's lock.
        int Logged(string text) { lock (game.Logger.Entries) return game.Logger.Entries.Count(e => e.Message.Contains(text)); }
        int water = Logged("Initializing water effects"), clouds = Logged("Initializing shadow effects"), terrain = Logged("Initializing terrain shadow");

        // Two requests with different flags in the same frame; the second also asks for a shader
        // reload.
        mod.RequestReload(EffectLoadFlags.WaterEffects);
        mod.RequestReload(EffectLoadFlags.CloudShadows | EffectLoadFlags.ReloadShaders);
        // Nothing is rebuilt from the request itself; one reload renderer waits for the frame.
        Assert.Equal(water, Logged("Initializing water effects"));
        // Both requests share a single reload renderer at the Before stage.
        Assert.Single(Renderers(game, EnumRenderStage.Before), "sydanex:reload");

        game.RenderFrame(1 / 60f);
        Assert.Equal(water + 1, Logged("Initializing water effects"));
        Assert.Equal(clouds + 1, Logged("Initializing shadow effects"));
        // Terrain shadows were not requested, so their initializer did not log again, even with
        // the shader reload.
        Assert.Equal(terrain, Logged("Initializing terrain shadow"));
        Assert.DoesNotContain("sydanex:reload", Renderers(game, EnumRenderStage.Before));
        // The shader reload turned every effect off until its first-frame initializer ran, which it did.
        Assert.Empty(((ClientCoreAPI)game.Api).Renderers(EffectInitializer.RenderStage));
        game.RenderFrame(1 / 60f);
        Assert.Empty(TestHost.Errors(game));
    }
}

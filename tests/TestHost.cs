using FluffyClouds;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using VSImGui;
using Xunit;

// The mod, Harmony and the GL stand-in keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriLia.Tests;

/// <summary>
/// Starts the stand-in game as it runs the mod: the two other mods first, then the mod folder
/// (the test output holds modinfo.json, RenriLia.dll and assets/), then the game's shaders.
/// </summary>
static class TestHost
{
    public static ClientMain Start(string dataPath = null)
    {
        var game = new ClientMain(dataPath);
        game.AddMod(new ModInfo { ModID = "vsimgui", Name = "VSImGui" }, typeof(ImGuiModSystem).Assembly);
        game.AddMod(new ModInfo { ModID = "fluffyclouds", Name = "FluffyClouds" }, typeof(FluffyCloudsModSystem).Assembly);
        game.AddMod(AppContext.BaseDirectory);
        game.Start();
        game.LoadGameShaders();
        return game;
    }

    public static string[] Errors(ClientMain game)
    {
        lock (game.Logger.Entries)
            return game.Logger.Entries.Where(e => e.Type == EnumLogType.Error).Select(e => e.Message).ToArray();
    }
}

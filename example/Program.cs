// The game's part, played by the stand-in client: it loads the two other mods and the RenriLia mod
// folder (this program's output holds modinfo.json, RenriLia.dll and assets/), starts them, loads
// the game's shaders, builds a few chunks, renders frames, opens the settings window, reloads the
// effects and shuts down. It prints the game log.
using FluffyClouds;
using RenriLia.RenriLia;
using RenriLia.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using VSImGui;

var game = new ClientMain();
game.Logger.EntryAdded += (type, message, _) => Console.WriteLine($"[{type}] {message}");

game.AddMod(new ModInfo { ModID = "vsimgui", Name = "VSImGui" }, typeof(ImGuiModSystem).Assembly);
game.AddMod(new ModInfo { ModID = "fluffyclouds", Name = "FluffyClouds" }, typeof(FluffyCloudsModSystem).Assembly);
game.AddMod(AppContext.BaseDirectory);
game.Start();
game.LoadGameShaders();

// A floor of rock with a pool of water and a pillar, over two chunks.
for (int x = 0; x < 64; x++)
    for (int z = 0; z < 32; z++)
    {
        game.SetBlock(x, 0, z, 1);
        game.SetBlock(x, 1, z, x is > 8 and < 20 && z is > 8 and < 20 ? 3 : 2);
    }
for (int y = 2; y < 12; y++) game.SetBlock(40, y, 16, 1);
game.TesselateChunks();

for (int frame = 0; frame < 5; frame++) game.RenderFrame(1 / 60f);
Console.WriteLine($"Rendered 5 frames.");

game.PressKey(GlKeys.K);
game.RenderFrame(1 / 60f);
Console.WriteLine("Pressed K: settings window open.");

RenriLiaModSystem.Instance.RequestReload(EffectLoadFlags.AllEffects | EffectLoadFlags.ReloadShaders);
for (int frame = 0; frame < 3; frame++) game.RenderFrame(1 / 60f);
Console.WriteLine("Reloaded effects and shaders, rendered 3 more frames.");

game.Dispose();
Console.WriteLine($"Disposed. Errors logged: {game.Logger.Entries.Count(e => e.Type == EnumLogType.Error)}");

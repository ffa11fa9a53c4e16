using System.Numerics;
using FluffyClouds;
using ImGuiNET;
using RenriLia.RenriLia;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using VSImGui;
using VSImGui.API;
using Xunit;

namespace RenriLia.Tests;

/// <summary>ImGui.NET 1.89.1 ships its native cimgui for linux-x64 only: elsewhere the window can't run.</summary>
sealed class ImGuiFactAttribute : FactAttribute
{
    public ImGuiFactAttribute()
    {
        try { ImGui.GetVersion(); }
        catch (DllNotFoundException) { Skip = "needs ImGui.NET's native cimgui, which ships for linux-x64 only"; }
    }
}

public class SettingsTests
{
    const float Dt = 0.016f;

    static string ConfigFile(string dataPath) => Path.Combine(dataPath, "ModConfig", "renrilia.json");

    static void Click(ClientMain game, Vector2 at)
    {
        game.MouseMove((int)at.X, (int)at.Y);
        game.RenderFrame(Dt);
        game.MouseDown(EnumMouseButton.Left);
        game.RenderFrame(Dt);
        game.MouseUp(EnumMouseButton.Left);
        game.RenderFrame(Dt);
    }

    [ImGuiFact]
    public void HotkeyShowsTheWindowAClickEditsASettingAndSaveWritesIt()
    {
        string data = Directory.CreateTempSubdirectory("renrilia").FullName;
        using (var game = TestHost.Start(data))
        {
            var settings = RenriLiaModSystem.Instance.ModSettings;
            var raised = new List<bool>();
            settings.OnWaterEffectsEnabledChanged += raised.Add;

            // Runs after the mod's window each frame and reads where its widgets are, in the
            // window's style (the default font at 24 px).
            bool locate = false;
            Vector2 checkbox = default, save = default;
            var imgui = game.Api.ModLoader.GetModSystem<ImGuiModSystem>();
            var style = new Style(imgui.DefaultStyle) { Font = ("Montserrat-Regular", 24) };
            imgui.Draw += _ =>
            {
                if (!locate) return CallbackGUIStatus.Closed;
                using var applied = new StyleApplier(style);
                ImGui.Begin("RenriLia Settings");
                Vector2 pos = ImGui.GetWindowPos(), start = pos + ImGui.GetCursorStartPos(), end = pos + ImGui.GetCursorPos();
                float frame = ImGui.GetFrameHeight(), spacing = ImGui.GetStyle().ItemSpacing.Y;
                // "Water Effects Enabled" is the first item below the tab bar, which is a frame high.
                checkbox = start + new Vector2(frame / 2, frame + spacing + frame / 2);
                // The window ends with the Save Settings row and an empty text line.
                save = end - new Vector2(-frame, ImGui.GetFontSize() + 2 * spacing + frame / 2);
                ImGui.End();
                return CallbackGUIStatus.Closed;
            };

            Assert.True(game.PressKey(GlKeys.K));
            locate = true;
            game.RenderFrame(Dt);
            game.RenderFrame(Dt);
            locate = false;

            Click(game, checkbox);
            Assert.False(settings.WaterEffectsEnabled);
            Assert.Equal([false], raised);
            Assert.Contains("\"WaterEffectsEnabled\": true", File.ReadAllText(ConfigFile(data)));
            Click(game, save);
            Assert.Contains("\"WaterEffectsEnabled\": false", File.ReadAllText(ConfigFile(data)));

            // K hides it again and it takes no clicks. A frame first, so that ImGui no longer
            // holds the keyboard for the clicked button.
            game.RenderFrame(Dt);
            Assert.True(game.PressKey(GlKeys.K));
            game.RenderFrame(Dt);
            Click(game, checkbox);
            Assert.False(settings.WaterEffectsEnabled);
            Assert.Single(raised);
        }
        using (TestHost.Start(data))
            Assert.False(RenriLiaModSystem.Instance.ModSettings.WaterEffectsEnabled);
    }

    [ImGuiFact]
    public void EscapeLeavesTheWindowsWidgetsInsideIt()
    {
        using var game = TestHost.Start();
        // Runs after the mod's window each frame: ImGui's fallback window holds whatever was drawn
        // outside a window.
        float outside = 0;
        game.Api.ModLoader.GetModSystem<ImGuiModSystem>().Draw += _ =>
        {
            ImGui.Begin("Debug##Default");
            outside = ImGui.GetCursorPosY() - ImGui.GetCursorStartPos().Y;
            ImGui.End();
            return CallbackGUIStatus.Closed;
        };
        Assert.True(game.PressKey(GlKeys.K));
        game.RenderFrame(Dt);
        game.PressKey(GlKeys.Escape);
        game.RenderFrame(Dt);
        Assert.Equal(0, outside);
    }

    /// <summary>Without VSImGui the mod runs without its window, so this needs no native ImGui.</summary>
    static ClientMain StartWithoutWindow(string dataPath)
    {
        var game = new ClientMain(dataPath);
        game.AddMod(new ModInfo { ModID = "fluffyclouds", Name = "FluffyClouds" }, typeof(FluffyCloudsModSystem).Assembly);
        game.AddMod(AppContext.BaseDirectory);
        // The test output, the mod folder here, holds the VSImGui stand-in as well.
        game.Mods.ForEach(mod => mod.Systems.RemoveAll(system => system is ImGuiModSystem));
        game.Start();
        return game;
    }

    [Fact]
    public void MissingFileGivesDefaultsWrittenBackBrokenFileDefaultsAndAnErrorEventsOnChangeOnly()
    {
        string data = Directory.CreateTempSubdirectory("renrilia").FullName;
        using (var game = StartWithoutWindow(data))
        {
            var settings = RenriLiaModSystem.Instance.ModSettings;
            Assert.Equal(0.3f, settings.reflectionStrength);
            Assert.Contains("\"reflectionStrength\": 0.3", File.ReadAllText(ConfigFile(data)));
            Assert.Empty(TestHost.Errors(game));

            var raised = new List<float>();
            settings.OnstrideChanged += raised.Add;
            settings.stride = 2f;
            settings.stride = 5f;
            settings.stride = 5f;
            Assert.Equal([5f], raised);
            // Sets stay in memory until StoreConfigFile.
            Assert.Contains("\"stride\": 2,", File.ReadAllText(ConfigFile(data)));
        }

        File.WriteAllText(ConfigFile(data), "{ \"stride\": ");
        using (var game = StartWithoutWindow(data))
        {
            Assert.Equal(2f, RenriLiaModSystem.Instance.ModSettings.stride);
            Assert.Contains(TestHost.Errors(game), e => e.Contains("renrilia.json"));
        }
    }
}

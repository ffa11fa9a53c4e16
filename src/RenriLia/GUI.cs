/*
 * Draws the ImGui settings window for the water and shadow effects and opens or closes it through
 * a hotkey read from the mod settings. The constructor subscribes Draw to VSImGui, registers the
 * hotkey and builds a style; ToggleGUI flips the shared visibility flag that Draw checks first.
 * While visible, Draw lays out a Water tab and a Shadow tab whose widgets edit `_mod.ModSettings`
 * in place. The buttons at the bottom either write the config file or queue an effect reload with
 * the mod system. ImGui calls must stay paired (Begin/End, BeginDisabled/EndDisabled,
 * Indent/Unindent, PushStyleColor/PopStyleColor), and the draw order of widgets is also their
 * on-screen order.
 */
using System;
using System.Numerics;
using ImGuiNET;
using Vintagestory.API;
using Vintagestory.API.Client;
using VSImGui;
using VSImGui.API;

namespace RenriLia.RenriLia
{
    internal class GUI
    {
        private readonly RenriLiaModSystem _mod;
        private readonly ImGuiModSystem _vsimgui;
        private readonly Style _mStyle;
        private bool _showGui;
        private readonly bool _debug;
        /// <summary>
        /// RGBA button colour that marks the currently selected cloud shadow style; it is packed to
        /// a U32 each frame before being pushed.
        /// </summary>
        private readonly Vector4 ActiveColor = new(0, 0.6f, 0.8f, 0.9f);

        public GUI(RenriLiaModSystem mod, bool debugOptions)
        {
            _mod = mod;
            _debug = debugOptions;
            _vsimgui = _mod.CApi.ModLoader.GetModSystem<ImGuiModSystem>(true);
            // VSImGui calls Draw whenever it raises its Draw event; while the window is hidden,
            // Draw returns at once, so the subscription costs little.
            _vsimgui.Draw += Draw;

            try
            {
                // Enum.Parse matches the configured text against GlKeys member names and throws
                // ArgumentException for an unknown or empty name; that case is handled below.
                var key = (GlKeys)Enum.Parse(typeof(GlKeys), _mod.ModSettings.SettingsGUIHotkey);
                _mod.CApi.Input.RegisterHotKey("renriliaconfig", "[RenriLia] Opens config window", key, HotkeyType.CharacterControls);
                _mod.CApi.Input.SetHotKeyHandler("renriliaconfig", ToggleGUI);
            }
            catch (ArgumentException e)
            {
                // On a bad key name the hotkey is neither registered nor bound, so ToggleGUI
                // cannot be reached through it; construction still continues and builds the style.
                _mod.CApi.Logger.Error($"[RenriLiaGUI] The hotkey in modconfig wasn't found! It must be key name from {nameof(Vintagestory)}.{nameof(Vintagestory.API)}.{nameof(Vintagestory.API.Client)}.{nameof(GlKeys)}.");
                _mod.CApi.Logger.Error(e);
            }

            // Copies VSImGui's default style and overrides only the font and the window padding.
            _mStyle = new(_vsimgui.DefaultStyle)
            {
                Font = ("Montserrat-Regular", 24),
                PaddingWindow = (6, 6)
            };
        }

        /// <summary>
        /// Returns Closed without drawing anything while hidden. Otherwise it draws the whole
        /// window, returns Closed on the frame it gets closed, and returns DontGrabMouse while it
        /// stays open.
        /// </summary>
        public CallbackGUIStatus Draw(float deltaSeconds)
        {
            if (!_showGui) return CallbackGUIStatus.Closed;
            bool windowopen = true;
            // The using declaration keeps the style applied until Draw returns, which is after
            // End, so every widget in the window uses it.
            using var _ = new StyleApplier(_mStyle);
            // Restricts the user-resizable window to between 250x500 and 700x800 pixels.
            ImGui.SetNextWindowSizeConstraints(new(250, 500), new(700, 800));
            // The title bar close button clears windowopen. End is still called unconditionally
            // below, as ImGui requires after every Begin.
            ImGui.Begin($"RenriLia Settings", ref windowopen);
            // Escape closes the window only while this window has focus, so Escape pressed in
            // other ImGui windows leaves it open.
            if (ImGui.IsKeyPressed(ImGuiKey.Escape) && ImGui.IsWindowFocused())
            {
                windowopen = false;
            }
            if (ImGui.BeginTabBar("Effect Settings"))
            {
                if (ImGui.BeginTabItem("Water"))
                {
                    // Every control here follows one pattern: copy the setting into a local, let
                    // ImGui edit it by ref, then assign it back only if it differs. That way a
                    // setter runs only on a real change.
                    var waterEnabled = _mod.ModSettings.WaterEffectsEnabled;
                    ImGui.Checkbox("Water Effects Enabled", ref waterEnabled);
                    if (waterEnabled != _mod.ModSettings.WaterEffectsEnabled)
                        _mod.ModSettings.WaterEffectsEnabled = waterEnabled;
                    // While water effects are off, the sub-controls stay visible but greyed out;
                    // this BeginDisabled is balanced by the EndDisabled near the end of the tab.
                    ImGui.BeginDisabled(!waterEnabled);
                    ImGui.Indent();
                    ImGui.Text("Overall Reflection Strength");
                    // SetTooltip treats its text as a printf-style format, so %% produces a
                    // literal percent sign.
                    ItemTooltip("Adjust the final alpha for all effects. Default 30%%.");
                    // The setting is stored as a 0..1 fraction and shown as a whole percent, for
                    // example 0.3 becomes 30.
                    int reflectionStrength = (int)(100f * _mod.ModSettings.reflectionStrength);
                    ImGui.SliderInt("##reflectionStrength", ref reflectionStrength, 0, 100, "%d%%");
                    // Written back only when the slider moved, so values between whole percents are
                    // not rounded away until then.
                    if (reflectionStrength != (int)(100f * _mod.ModSettings.reflectionStrength))
                    {
                        _mod.ModSettings.reflectionStrength = reflectionStrength / 100f;
                    }

                    var skyboxEnabled = _mod.ModSettings.SkyboxReflectionsEnabled;
                    ImGui.Checkbox("Enable Skybox Reflections", ref skyboxEnabled);
                    if (skyboxEnabled != _mod.ModSettings.SkyboxReflectionsEnabled)
                    {
                        _mod.ModSettings.SkyboxReflectionsEnabled = skyboxEnabled;
                    }

                    var waveenabled = _mod.ModSettings.WavesEnabled;
                    ImGui.Checkbox("Enable Surface Waves", ref waveenabled);
                    if (waveenabled != _mod.ModSettings.WavesEnabled)
                    {
                        _mod.ModSettings.WavesEnabled = waveenabled;
                    }

                    var uweenabled = _mod.ModSettings.UnderwaterSurfaceEnabled;
                    ImGui.Checkbox("Enable Underwater Surface", ref uweenabled);
                    if (uweenabled != _mod.ModSettings.UnderwaterSurfaceEnabled)
                    {
                        _mod.ModSettings.UnderwaterSurfaceEnabled = uweenabled;
                    }

                    var ssrenabled = _mod.ModSettings.SSREnabled;
                    ImGui.Checkbox("Enable Screen Space Reflections", ref ssrenabled);
                    if (ssrenabled != _mod.ModSettings.SSREnabled)
                    {
                        _mod.ModSettings.SSREnabled = ssrenabled;
                    }
                    // A second indent level groups the SSR tuning options under their checkbox.
                    ImGui.Indent();
                    var edgebuffer = _mod.ModSettings.SSREdgeAdjustEnabled;
                    ImGui.Checkbox("Enable edge adjust", ref edgebuffer);
                    ItemTooltip(
"As the camera is pitched down the perspective shift causes some SSR rays near the" + "\r\n" +
"edge of the screen to miss, and the abrupt transition to sky can be very noticeable." + "\r\n" +
"This pulls SSR to the edge a bit to cover that contrast, but doing so causes some"   + "\r\n" +
"sliding motion, so you can turn that off here if you prefer. No effect on performance.");
                    if (edgebuffer != _mod.ModSettings.SSREdgeAdjustEnabled)
                    {
                        _mod.ModSettings.SSREdgeAdjustEnabled = edgebuffer;
                    }
                    // The value is clamped to at least 1 before being truncated. A stored 0 shows
                    // as 1 and is then written back as 1, because 1 differs from (int)0. A stored
                    // 2.5 shows as 2 and is not rewritten, because (int)2.5 is also 2.
                    int stride = (int) Math.Max(_mod.ModSettings.stride, 1f);
                    ImGui.Text("Stride");
                    ItemTooltip(
"How many pixels between samples while ray marching SSR. Increasing value" + "\r\n" +
"will progressively introduce noise and banding, but improve performance." + "\r\n" +
"Substantial effect on performance at low values, especially at 1.");
                    ImGui.Text($"{stride} ");
                    ImGui.SameLine();
                    // Because "-" is disabled at 1, the buttons can never bring stride below 1;
                    // "+" has no upper limit.
                    ImGui.BeginDisabled(stride <= 1);
                    if(ImGui.Button("-")) stride--;
                    ImGui.EndDisabled();
                    ImGui.SameLine();
                    if(ImGui.Button("+")) stride++;
                    if (stride != (int)_mod.ModSettings.stride)    _mod.ModSettings.stride = stride;

                    ImGui.Text("Max Pixel Steps");
                    ItemTooltip(
"The max pixel length of each ray for SSR. Small effect on performance." + "\r\n" +
"Set to -1 to default to screen width.");
                    // The stored value is truncated to an int for the slider. The slider range
                    // runs from -1 up to the width of the first framebuffer.
                    int maxSteps = (int)_mod.ModSettings.maxSteps;
                    ImGui.SliderInt("##maxSteps", ref maxSteps, -1, _mod.CApi.Render.FrameBuffers[0].Width);
                    if (maxSteps != (int)_mod.ModSettings.maxSteps) _mod.ModSettings.maxSteps = maxSteps;
                    
                    ImGui.Text("Max World Distance");
                    ItemTooltip(
"The max world space length of each ray for SSR. Small effect on performance." + "\r\n" +
"Set to -1 to default to twice the draw distance.");
                    int maxDistance = (int)_mod.ModSettings.maxDistance;
                    // The upper bound is twice the client's viewDistance setting, read each frame;
                    // for example, a view distance of 256 gives a maximum of 512.
                    ImGui.SliderInt("##maxDistance", ref maxDistance, -1, 2*_mod.CApi.Settings.Int.Get("viewDistance"));
                    if (maxDistance != (int)_mod.ModSettings.maxDistance)
                    {
                        _mod.ModSettings.maxDistance = maxDistance;
                    }
                    // Unwinds in reverse order: the SSR indent, then the water disabled block,
                    // then the water indent.
                    ImGui.Unindent();
                    ImGui.EndDisabled();
                    ImGui.Unindent();
                    ImGui.EndTabItem();
                }

                if (ImGui.BeginTabItem("Shadow"))
                {
                    var shadowsEnabled = _mod.ModSettings.ShadowEffectsEnabled;
                    ImGui.Checkbox("Shadow Effects Enabled", ref shadowsEnabled);
                    if (shadowsEnabled != _mod.ModSettings.ShadowEffectsEnabled) _mod.ModSettings.ShadowEffectsEnabled = shadowsEnabled;
                    // Greys out every shadow sub-option while shadow effects are off; the matching
                    // EndDisabled comes just before EndTabItem.
                    ImGui.BeginDisabled(!shadowsEnabled);
                    ImGui.Indent();
                    var cloudshadowsenabled = _mod.ModSettings.CloudShadowsEnabled;
                    ImGui.Checkbox("Enable Cloud Shadows", ref cloudshadowsenabled);
                    if (cloudshadowsenabled != _mod.ModSettings.CloudShadowsEnabled)
                    {
                        _mod.ModSettings.CloudShadowsEnabled = cloudshadowsenabled;
                    }
                    ImGui.Indent();
                    ImGui.Text("Shadow Style");
                    // The style is read once, before both buttons, so each PushStyleColor is
                    // matched by a PopStyleColor on the same condition. This holds even when a
                    // click changes the setting during this frame.
                    int cloudshadowsstyle = _mod.ModSettings.CloudShadowStyle;
                    var activecolor = ImGui.ColorConvertFloat4ToU32(ActiveColor);
                    if (cloudshadowsstyle == 0) ImGui.PushStyleColor(ImGuiCol.Button, activecolor);
                    if (ImGui.Button("Style 1"))
                    {
                        _mod.ModSettings.CloudShadowStyle = 0;
                    }
                    if (cloudshadowsstyle == 0) ImGui.PopStyleColor();
                    ItemTooltip("Blocky");
                    ImGui.SameLine();
                    if (cloudshadowsstyle == 1) ImGui.PushStyleColor(ImGuiCol.Button, activecolor);
                    if (ImGui.Button("Style 2"))
                    {
                        _mod.ModSettings.CloudShadowStyle = 1;
                    }
                    if (cloudshadowsstyle == 1) ImGui.PopStyleColor();
                    ItemTooltip("Soft");

                    ImGui.Text("Max Cloud Shadow Darkness");
                    ItemTooltip("How dark the cloud shadows can get, from 0 (no shadows) to 1 (complete darkness). Default 40%%.");
                    // Uses the same fraction-to-percent mapping as the reflection slider; for
                    // example, 0.4 becomes 40.
                    int cloudShadowMax = (int)(100f * _mod.ModSettings.CloudShadowMax);
                    ImGui.SliderInt("##Cloud Shadow Max Darkness", ref cloudShadowMax, 0, 100, "%d%%");
                    if (cloudShadowMax != (int)(100f * _mod.ModSettings.CloudShadowMax))
                    {
                        _mod.ModSettings.CloudShadowMax = cloudShadowMax/100f;
                    }

                    // Closes the cloud shadow indent so that the terrain shadow checkbox sits at
                    // the same level as the cloud one.
                    ImGui.Unindent();
                    var terrainshadowsenabled = _mod.ModSettings.TerrainShadowsEnabled;
                    ImGui.Checkbox("Enable Terrain Shadows", ref terrainshadowsenabled);
                    if (terrainshadowsenabled != _mod.ModSettings.TerrainShadowsEnabled)
                    {
                        _mod.ModSettings.TerrainShadowsEnabled = terrainshadowsenabled;
                    }

                    ImGui.Indent();
                    ImGui.Text("Max Terrain Shadow Darkness");
                    ItemTooltip("How dark the terrain shadows can get, from 0 (no shadows) to 1 (complete darkness). Default 40%%.");
                    int terrainShadowMax = (int)(100f * _mod.ModSettings.TerrainShadowMax);
                    ImGui.SliderInt("##Terrain Shadow Max Darkness", ref terrainShadowMax, 0, 100, "%d%%");
                    if (terrainShadowMax != (int)(100f * _mod.ModSettings.TerrainShadowMax))
                    {
                        _mod.ModSettings.TerrainShadowMax = terrainShadowMax/100f;
                    }

                    var terrainShadowsTransparent = _mod.ModSettings.TerrainShadowTransparent;
                    ImGui.Checkbox("Enable transparent block shadows", ref terrainShadowsTransparent);
                    ItemTooltip("Treats transparent blocks as filled voxels for casting terrain shadows. Changes won't apply to already loaded chunks.");
                    if (terrainShadowsTransparent != _mod.ModSettings.TerrainShadowTransparent)
                    {
                        _mod.ModSettings.TerrainShadowTransparent = terrainShadowsTransparent;
                    }


                    var extendcascades = _mod.ModSettings.ExtendShadowmapCascades;
                    // Clamps the stored count to 1..3, or to 1..4 when extend is on. The checkbox
                    // for extend is drawn after this, so unticking it takes effect on the next
                    // frame. Then a stored 4 shows as 3 and is written back, because 3 differs
                    // from 4.
                    var cascadecount = Math.Clamp(_mod.ModSettings.CascadeCount, 1, extendcascades ? 4 : 3);
                    ImGui.Text("Cascade count");
                    ItemTooltip(
"How many shadowmap cascades to draw. Cascades extend past the base game shadows" + "\r\n" +
"and get progressively cheaper to draw. Max 3, or 4 if extend cascades is on.");
                    ImGui.Text($"{cascadecount} ");
                    ImGui.SameLine();
                    ImGui.BeginDisabled(cascadecount <= 1);
                    if(ImGui.Button("-")) cascadecount--;
                    ImGui.EndDisabled();
                    ImGui.SameLine();
                    // "+" is enabled only while count < 3, or while count < 4 with extend on. With
                    // extend off at 3 it is disabled; with extend on it is enabled at 3 and
                    // disabled at 4.
                    ImGui.BeginDisabled(!(cascadecount < 3 || extendcascades) || !(cascadecount < 4));
                    if(ImGui.Button("+")) cascadecount++;
                    ImGui.EndDisabled();
                    if(cascadecount != _mod.ModSettings.CascadeCount) _mod.ModSettings.CascadeCount = cascadecount;
                    ImGui.Checkbox("Extend cascades", ref extendcascades);
                    ItemTooltip("Draw a fourth shadow cascade map. Can improve fidelity, especially when using a high view distance.");
                    if (extendcascades != _mod.ModSettings.ExtendShadowmapCascades)
                    {
                        _mod.ModSettings.ExtendShadowmapCascades = extendcascades;
                    }
                    var mix = _mod.ModSettings.MixWithBaseShadows;
                    ImGui.Checkbox("Mix with base shadows", ref mix);
                    ItemTooltip("Draw shadows where the game will be drawing them. Generally the game's shadows are better quality, but don't\nalways include very distant terrain so it's up to you.");
                    if (mix != _mod.ModSettings.MixWithBaseShadows)
                        _mod.ModSettings.MixWithBaseShadows = mix;
                    ImGui.Unindent();

                    // Closes the first shadow indent and then the disabled block, in reverse order
                    // of how they were opened.
                    ImGui.Unindent();
                    ImGui.EndDisabled();
                    ImGui.EndTabItem();
                }
                ImGui.EndTabBar();
            }
            ImGui.Separator();
            ImGui.NewLine();
            // Edits above are assigned to the settings as soon as they are made; this button
            // writes them to the config file.
            if (ImGui.Button("Save Settings")) _mod.ModSettings.StoreConfigFile();
            ImGui.SameLine();
            if (ImGui.Button("Reload Effects"))
            {
                // Does not rebuild anything during the draw. RequestReload queues all effect
                // flags, and the mod system rebuilds them later from its reload renderer.
                _mod.RequestReload(global::RenriLia.Utils.EffectLoadFlags.AllEffects);
            }
            // The debug checkboxes and sliders appear only when the window was constructed with
            // debugOptions true.
            if (_debug){
                var debug0enabled = _mod.ModSettings.Debug0Enabled;
                ImGui.Checkbox("Enable debug0", ref debug0enabled);
                if (debug0enabled != _mod.ModSettings.Debug0Enabled)
                {
                    _mod.ModSettings.Debug0Enabled = debug0enabled;
                }
                ImGui.SameLine();
                var debug1enabled = _mod.ModSettings.Debug1Enabled;
                ImGui.Checkbox("Enable debug1", ref debug1enabled);
                if (debug1enabled != _mod.ModSettings.Debug1Enabled)
                {
                    _mod.ModSettings.Debug1Enabled = debug1enabled;
                }
                var debug0 = _mod.ModSettings.Debug0;
                ImGui.SliderFloat("##debug0", ref debug0, -100f, 100f);
                if (debug0 != _mod.ModSettings.Debug0)
                {
                    _mod.ModSettings.Debug0 = debug0;
                }
                float debug1 = _mod.ModSettings.Debug1;
                ImGui.SliderFloat("##debug1", ref debug1, -1f, 1f);
                if (debug1 != _mod.ModSettings.Debug1)
                {
                    _mod.ModSettings.Debug1 = debug1;
                }                    
            }
            ImGui.NewLine();
            ImGui.End();
            // A close through the title bar or Escape hides the window until the hotkey toggles it
            // again.
            if (!windowopen)
            {
                _showGui = false;
                return CallbackGUIStatus.Closed;
            }
            return CallbackGUIStatus.DontGrabMouse;
        }

        /// <summary>
        /// Shows the given text as a tooltip for the item drawn just before the call, only while
        /// that item is hovered. The text wraps at 35 times the current font size.
        /// </summary>
        private static void ItemTooltip(string tooltip)
        {
            if(ImGui.IsItemHovered()){
                ImGui.PushTextWrapPos(ImGui.GetFontSize() * 35.0f);
                ImGui.SetTooltip(tooltip);
                ImGui.PopTextWrapPos();
            }
        }

        /// <summary>
        /// Hotkey handler that flips visibility; Draw picks up the new state on its next call.
        /// Returning true tells the input system that the key was handled.
        /// </summary>
        public bool ToggleGUI(KeyCombination keyCombination)
        {
            _showGui = !_showGui;
            return true;
        }
    }
}

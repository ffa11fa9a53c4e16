// Stand-in for VSImGui's Style, StyleApplier and CallbackGUIStatus (VSImGui.API): a window style applied through ImGui's push/pop stacks.
using System.Numerics;
using ImGuiNET;

namespace VSImGui.API;

/// <summary>What a Draw subscriber reports each frame: Closed when it shows no window.</summary>
public enum CallbackGUIStatus { Closed, GrabMouse, DontGrabMouse }

public delegate CallbackGUIStatus DrawCallbackDelegate(float deltaSeconds);

public class Style
{
    /// <summary>Font name and pixel size; a name the atlas doesn't hold falls back to the default font.</summary>
    public (string Name, int Size) Font { get; set; }
    public (float X, float Y) PaddingWindow { get; set; }

    internal Style() { }

    public Style(Style other)
    {
        Font = other.Font;
        PaddingWindow = other.PaddingWindow;
    }
}

/// <summary>Pushes the style for the windows drawn while it lives; Dispose pops it again.</summary>
public sealed class StyleApplier : IDisposable
{
    readonly ImFontPtr _font;
    readonly float _oldScale;

    public StyleApplier(Style style)
    {
        _font = FindFont(style.Font.Name);
        // The atlas holds each font at one size, so other sizes are reached by scaling it.
        _oldScale = _font.Scale;
        _font.Scale = style.Font.Size / _font.FontSize;
        ImGui.PushFont(_font);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(style.PaddingWindow.X, style.PaddingWindow.Y));
    }

    static ImFontPtr FindFont(string name)
    {
        ImVector<ImFontPtr> fonts = ImGui.GetIO().Fonts.Fonts;
        for (int i = 0; i < fonts.Size; i++)
            if (fonts[i].GetDebugName().StartsWith(name, StringComparison.OrdinalIgnoreCase)) return fonts[i];
        return fonts[0];
    }

    public void Dispose()
    {
        ImGui.PopStyleVar();
        ImGui.PopFont();
        _font.Scale = _oldScale;
    }
}

// Stand-in for the VSImGui mod's ImGuiModSystem (VSImGui): an ImGui.NET context whose frames run in the Ortho stage; the draw data is dropped.
using System.Numerics;
using ImGuiNET;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VSImGui.API;

namespace VSImGui;

public class ImGuiModSystem : ModSystem
{
    /// <summary>Called once per frame between ImGui's NewFrame and Render.</summary>
    public event DrawCallbackDelegate Draw;
    public Style DefaultStyle { get; private set; }

    ICoreClientAPI _api;
    IntPtr _context;
    FrameRenderer _renderer;
    bool _windowOpen;

    public override unsafe void StartClientSide(ICoreClientAPI api)
    {
        _api = api;
        _context = ImGui.CreateContext();
        ImGui.SetCurrentContext(_context);
        ImGuiIOPtr io = ImGui.GetIO();
        // No ini file: window positions are not kept between runs.
        io.NativePtr->IniFilename = null;
        io.Fonts.AddFontDefault();
        // NewFrame needs a built atlas; nothing draws it, so its pixels are never uploaded.
        io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
        Vector2 padding = ImGui.GetStyle().WindowPadding;
        DefaultStyle = new Style { Font = ("ProggyClean", (int)io.Fonts.Fonts[0].FontSize), PaddingWindow = (padding.X, padding.Y) };

        api.Event.MouseMove += OnMouseMove;
        api.Event.MouseDown += OnMouseDown;
        api.Event.MouseUp += OnMouseUp;
        api.Event.KeyDown += OnKeyDown;
        api.Event.KeyUp += OnKeyUp;
        _renderer = new FrameRenderer(this);
        api.Event.RegisterRenderer(_renderer, EnumRenderStage.Ortho, "vsimgui");
    }

    void RenderFrame(float deltaTime)
    {
        // Another client in the same process may have made its own context current.
        ImGui.SetCurrentContext(_context);
        ImGuiIOPtr io = ImGui.GetIO();
        io.DisplaySize = new Vector2(_api.Render.FrameWidth, _api.Render.FrameHeight);
        io.DeltaTime = deltaTime;
        ImGui.NewFrame();
        bool open = false;
        foreach (DrawCallbackDelegate draw in Draw?.GetInvocationList() ?? [])
            open |= draw(deltaTime) != CallbackGUIStatus.Closed;
        _windowOpen = open;
        ImGui.Render();
    }

    // Input reaches ImGui only while some window is open; what ImGui captures is not passed on to the game.
    void OnMouseMove(MouseEvent e)
    {
        if (_windowOpen) ImGui.GetIO().AddMousePosEvent(e.X, e.Y);
    }

    void OnMouseDown(MouseEvent e) => MouseButton(e, true);
    void OnMouseUp(MouseEvent e) => MouseButton(e, false);

    void MouseButton(MouseEvent e, bool down)
    {
        if (!_windowOpen || e.Button == EnumMouseButton.None) return;
        ImGuiIOPtr io = ImGui.GetIO();
        // ImGui numbers the buttons left, right, middle.
        io.AddMouseButtonEvent(e.Button switch { EnumMouseButton.Left => 0, EnumMouseButton.Right => 1, _ => 2 }, down);
        e.Handled = io.WantCaptureMouse;
    }

    void OnKeyDown(KeyEvent e) => Key(e, true);
    void OnKeyUp(KeyEvent e) => Key(e, false);

    /// <summary>Keys that ImGui names the same way (letters, F keys, Enter, Escape, Tab, ...).</summary>
    void Key(KeyEvent e, bool down)
    {
        if (!_windowOpen || !Enum.TryParse(((GlKeys)e.KeyCode).ToString(), true, out ImGuiKey key)) return;
        ImGuiIOPtr io = ImGui.GetIO();
        io.AddKeyEvent(key, down);
        e.Handled = io.WantCaptureKeyboard;
    }

    public override void Dispose()
    {
        if (_api == null) return;
        _api.Event.UnregisterRenderer(_renderer, EnumRenderStage.Ortho);
        _api.Event.MouseMove -= OnMouseMove;
        _api.Event.MouseDown -= OnMouseDown;
        _api.Event.MouseUp -= OnMouseUp;
        _api.Event.KeyDown -= OnKeyDown;
        _api.Event.KeyUp -= OnKeyUp;
        ImGui.DestroyContext(_context);
    }

    sealed class FrameRenderer(ImGuiModSystem system) : IRenderer
    {
        public double RenderOrder => 1;
        public int RenderRange => 0;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => system.RenderFrame(deltaTime);
        public void Dispose() { }
    }
}

/*
 * Adapts a callback to the game's IRenderer interface. Order, range, stage and profiling name are
 * copied once from the given Renderer, and each OnRenderFrame call invokes the event, which starts
 * out holding the callback. The shorter constructors wrap callbacks that ignore the delta time or
 * the stage; Dispose drops every handler.
 */
using System;
using Vintagestory.API.Client;

namespace RenriLia.Utils;

internal class SydanexRenderer(Renderer renderParams, Action<float, EnumRenderStage> renderMethod) : IRenderer
{
    public SydanexRenderer(Renderer renderParams, Action<float> renderMethod) : this(renderParams, (f, s) => renderMethod(f)) { }
    public SydanexRenderer(Renderer renderParams, Action renderMethod) : this(renderParams, (f, s) => renderMethod()) { }

    public event Action<float, EnumRenderStage>? OnFrameRendered = renderMethod;
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        OnFrameRendered?.Invoke(deltaTime, stage);
    }

    public double RenderOrder { get; private set; } = renderParams.RenderOrder;
    public int RenderRange { get; private set; } = renderParams.RenderRange;

    public EnumRenderStage RenderStage { get; private set; } = renderParams.RenderStage;
    public string ProfilingName { get; private set; } = renderParams.ProfilingName;

    public void Dispose()
    {
        OnFrameRendered = null;
    }
}

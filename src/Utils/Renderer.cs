/*
 * Immutable value holding the order, range, stage and profiling name for one renderer.
 */
using Vintagestory.API.Client;
using static RenriLia.Utils.CSMath;

namespace RenriLia.Utils;

internal readonly record struct Renderer(
    double RenderOrder,
    int RenderRange,
    EnumRenderStage RenderStage,
    string ProfilingName
);

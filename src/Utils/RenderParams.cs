/*
 * Named presets of renderer settings, one per render pass, each giving order, range, stage and
 * profiling name. Within one stage the order numbers fix the relative sequence. In OIT that gives
 * CloudKiller 0.301, CloudmapMip 0.31, Skybox 0.351 and ChunkLiquidExt 0.36. In Before, Reload,
 * CloudShadowMap and MemoryManagerTasks all share order 0, followed by ChunkCommandProcessor at
 * 0.1 and ShadowmapDraw at 0.9. Every entry uses range 9999.
 */
using Vintagestory.API.Client;

namespace RenriLia.Utils;

internal readonly record struct RenderParams()
{
	public static readonly Renderer Debug = new(0.99, 9999, EnumRenderStage.AfterOIT, "sydanex:debug");
	public static readonly Renderer CloudKiller = new(0.301, 9999, EnumRenderStage.OIT, "sydanex:cloudkiller");
	public static readonly Renderer Reload = new(0, 9999, EnumRenderStage.Before, "sydanex:reload");
	public static readonly Renderer WaterEffects = new(0.11, 9999, EnumRenderStage.AfterOIT, "sydanex:waterrender");

	public static readonly Renderer ChunkLiquidExt = new(0.36, 9999, EnumRenderStage.OIT, "sydanex:chunkliquidoit");

	public static readonly Renderer Skybox = new(0.351, 9999, EnumRenderStage.OIT, "sydanex:skyboxrenderer");
	public static readonly Renderer CameraSpaceDepth = new(0.41, 9999, EnumRenderStage.Opaque, "sydanex:csdepth");
	public static readonly Renderer CloudShadowMap = new(0, 9999, EnumRenderStage.Before, "sydanex:cloudshadowmap");
	public static readonly Renderer CloudShadowBlur = new(0.01, 9999, EnumRenderStage.Opaque, "sydanex:cloudshadowblur");
	public static readonly Renderer CloudmapMip = new(0.31, 9999, EnumRenderStage.OIT, "sydanex:cloudmapmip");
	public static readonly Renderer MemoryManagerTasks = new(0, 9999, EnumRenderStage.Before, "sydanex:memorymanagertasks");
	public static readonly Renderer ChunkCommandProcessor = new(0.1, 9999, EnumRenderStage.Before, "sydanex:chunkcommandprossesser");
	public static readonly Renderer ShadowmapDraw = new(0.9, 9999, EnumRenderStage.Before, "sydanex:shadowmapdraw");
	public static readonly Renderer HorizonDraw = new(0.9, 9999, EnumRenderStage.AfterOIT, "sydanex:horizondraw");
}

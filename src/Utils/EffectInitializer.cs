using RenriLia.RenriLia;
using RenriLia.Effects;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace RenriLia.Utils;

/// <summary>
/// Dummy renderer to initialize the actual effects with one additional update cycle so Vintagestory can finish creating the framebuffers first.<br />
/// Workaround to eliminate effects arbitrarily running a frame late based on whether the hook points are registered on LoadGUI or StartPostBootStream.
/// </summary>
internal class EffectInitializer : IRenderer
{
	private readonly RenriLiaModSystem _mod;
	private readonly EffectManager _effectManager;

	public readonly string ProfilingName;
	public static EnumRenderStage RenderStage => EnumRenderStage.AfterFinalComposition;
	public double RenderOrder { get; }

	public int RenderRange => 9999;

	public bool Registered { get; private set; }

	/// <summary>
	/// Static counter gives each initializer a distinct order, so later ones run after earlier ones
	/// in the same frame.
	/// </summary>
	private static double s_nextRenderOrder = 0;

	public EffectInitializer(RenriLiaModSystem mod, EffectManager effectManager, string effectName)
	{
		_mod = mod;
		_effectManager = effectManager;
		ProfilingName = "sydanex:initializer_" + effectName;
		RenderOrder = s_nextRenderOrder;
		s_nextRenderOrder += 0.01;
	}

	/// <summary>
	/// The Registered flag keeps double register or unregister from reaching the API.
	/// </summary>
	public void Register()
	{
		if (!Registered)
		{
			_mod.CApi.Event.RegisterRenderer(this, RenderStage);
			Registered = true;
		}
	}

	public void Unregister()
	{
		if (Registered)
		{
			_mod.CApi.Event.UnregisterRenderer(this, RenderStage);
			Registered = false;
		}
	}

	/// <summary>
	/// Unregistering after the call means a throw in OnFirstFrameRendered leaves this registered
	/// and it runs again next frame.
	/// </summary>
	public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
	{
		_effectManager.OnFirstFrameRendered();
		Unregister();
	}

	public void Dispose()
	{
		Unregister();
	}
}

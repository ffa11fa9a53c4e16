/*
 * Clears the cloud map texture of the FluffyClouds mod system on every frame while active. The
 * constructor wraps ClearCloudMap in a SydanexRenderer. KillClouds registers that renderer with
 * the client event API and StopKillingClouds unregisters it; _killing records which was done last,
 * so CycleActive flips between the two.
 */
using RenriLia.RenriLia;
using FluffyClouds;
using OpenTK.Graphics.OpenGL;
using System;
using System.Reflection;
using Vintagestory.API.Client;

namespace RenriLia.Utils;

public class CloudKiller : IDisposable
{
    readonly RenriLiaModSystem _mod;
    readonly SydanexRenderer _renderer;
    bool _killing = false;

    public CloudKiller(RenriLiaModSystem mod)
    {
        _mod = mod;
        _renderer = new SydanexRenderer(RenderParams.CloudKiller, ClearCloudMap);
    }

    public void CycleActive()
    {
        if (!_killing) KillClouds(); else StopKillingClouds();
    }

    public void KillClouds()
    {
        _mod.CApi.Event.RegisterRenderer(_renderer, _renderer.RenderStage, _renderer.ProfilingName);
        _killing = true;
    }

    public void StopKillingClouds()
    {
        _mod.CApi.Event.UnregisterRenderer(_renderer, _renderer.RenderStage);
        _killing = false;
    }

    int _cloudmapTextureID = -1;
    public void ClearCloudMap()
    {
        // The texture id is read once, from the cloud system's private map field. While that
        // system or field is absent the call returns without clearing, and the lookup is tried
        // again on the next frame.
        if (_cloudmapTextureID == -1)
        {
            if (_mod.CApi.ModLoader.GetModSystem<FluffyCloudsModSystem>(true) is not FluffyCloudsModSystem cloudSys) return;
            if (cloudSys.GetType().GetField("map", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(cloudSys) is not CloudRendererMap map) return;
            _cloudmapTextureID = map.TextureMap;
        }

        GL.ClearTexImage(_cloudmapTextureID, 0, PixelFormat.Rgba, PixelType.Float, nint.Zero);
    }

    public void Dispose() => StopKillingClouds();
}

/*
 * Serves as a hub for rendering hooks. Each Emit method raises its matching event with the
 * argument it was given, and does nothing when no handler is subscribed. Handlers run
 * synchronously, in subscription order, on the thread that called Emit.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace RenriLia.RenriLia;

public class Events{
  public event Action OnRebuildFrameBuffers;
  public event Action<ShaderProgram> OnShaderProgramLoaded;
  public event Action OnUpdatingCloudmapProgramUniforms;
  public event Action OnUpdatingChunkLiquidProgramUniforms;
  public event Action<FluffyClouds.CloudRendererMap> OnInitCloudmapTiles;
  public event Action<ShaderProgramBase> OnUpdatingFogAndLightProgramUniforms;

  public void EmitRebuildFrameBuffers(){
    OnRebuildFrameBuffers?.Invoke();
  }
  
  public void EmitShaderProgramLoaded(ShaderProgram p){
    OnShaderProgramLoaded?.Invoke(p);
  }
  
  public void EmitCloudmapInitCloudTiles(FluffyClouds.CloudRendererMap cloudmapRenderer){
    OnInitCloudmapTiles?.Invoke(cloudmapRenderer);
  }
  
  public void EmitUpdatingCloudmapProgramUniforms(){
    OnUpdatingCloudmapProgramUniforms?.Invoke();
  }
  
  public void EmitUpdatingChunkLiquidProgramUniforms(){
    OnUpdatingChunkLiquidProgramUniforms?.Invoke();
  }
  
  /// <summary>
  /// Unlike the other uniform hook, this one passes the shader program being updated to its
  /// handlers.
  /// </summary>
  public void EmitUpdatingFogAndLightProgramUniforms(ShaderProgramBase p){
    OnUpdatingFogAndLightProgramUniforms?.Invoke(p);
  }
}

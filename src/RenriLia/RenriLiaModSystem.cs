/*
 * Sets up the client side of the mod and owns the lifetime of its effects. On client start it
 * builds the shared events, settings and config window, applies Harmony patches, registers the
 * shader include assets, and then creates the feedback memory manager and every effect. The memory
 * manager, terrain shadows and horizon rendering are created only when the OpenGL shader version
 * is at least 460. Reloads are deferred: RequestReload collects flags and registers a one-shot
 * renderer, whose SafeReload callback rebuilds the flagged effects and unregisters itself. Dispose
 * tears all of these down again.
 */
using RenriLia.Effects;
using RenriLia.Utils;
using HarmonyLib;
using ImGuiNET;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using VSImGui;
using VSImGui.API;

namespace RenriLia.RenriLia
{
    public class RenriLiaModSystem : ModSystem, IDisposable
    {
        private HarmonyLib.Harmony _patcher;
        private SydanexWater _sydanexWater;
        private CloudShadowEffect _cloudShadowEffect;
        private TerrainShadowEffect _terrainShadowEffect;
        private RenderHorizonEffect _renderHorizonEffect;
        private GUI _configWindow;
        /// <summary>
        /// Registered with the event system only while a reload is pending; its callback is
        /// SafeReload.
        /// </summary>
        private SydanexRenderer _reloadRenderer;
        public VariableTracker _debugger;

        public static RenriLiaModSystem Instance {get; private set;}
        internal Events Events {get; private set;}
        internal SettingsManager ModSettings {get; private set;}
        internal VoxelSpriteRenderer.ChunkMemoryManager MemoryManager {get; private set;}
        public bool ClientStarted {get; private set;} = false;
        internal ICoreClientAPI CApi {get; private set;}
        internal ClientMain Client {get; private set;}
        internal ClientPlatformWindows Platform {get; private set;}
        public LogInterceptor LogInterceptor {get; private set;}

        /// <summary>
        /// Holds the result of EnsureVersionSupported(460) and gates the memory manager, the
        /// terrain shadow effect and the horizon effect.
        /// </summary>
        public bool ModernOpenGLAvailable {get; private set;}

        public override void StartClientSide(ICoreClientAPI capi)
        {
            Instance = this;
            Events = new();
            _debugger = new(this);

            CApi = capi;
            // CApi has to be assigned before this call, because a failing check logs through
            // CApi.Logger.
            ModernOpenGLAvailable = EnsureVersionSupported(460);

            _reloadRenderer = new(RenderParams.Reload, SafeReload);

            LogInterceptor = new(CApi.Logger);
            // Settings must exist before the GUI, because the GUI constructor reads the hotkey
            // name from them.
            ModSettings = new(this);
            
            if (CApi.ModLoader.IsModSystemEnabled("VsImGui.ImGuiModSystem"))
                _configWindow = new GUI(this, false);
            else
                Mod.Logger.Warning($"[{nameof(RenriLiaModSystem)}] Couldn't find VsImGui mod system, GUI will be unavailable.");

            // Patches only when nothing is patched under the mod ID yet, so the category is never
            // applied twice. In that case _patcher stays null and Dispose skips unpatching.
            if (!(HarmonyLib.Harmony.HasAnyPatches(Mod.Info.ModID)))
            {
                _patcher = new HarmonyLib.Harmony(Mod.Info.ModID);
                _patcher.PatchCategory(Mod.Info.ModID);
            }

            // Client must be set before StartMemoryManager, which passes it to the manager.
            Client = (ClientMain)capi.World;
            Platform = (ClientPlatformWindows)Client.Platform;
            AddIncludesToShaderRegistry();
            // Two feedback regions are reserved; terrain shadows take region 0, the horizon region 1.
            StartMemoryManager(2);
            StartEffects(EffectLoadFlags.AllEffects);

            ClientStarted = true;
        }

        public void StartMemoryManager(int renderingEffectCount)
        {
            // Without modern OpenGL nothing happens and MemoryManager stays null. Otherwise, any
            // previous manager is disposed before it is replaced.
            if (ModernOpenGLAvailable)
            {
                MemoryManager?.Dispose();
                MemoryManager = new(Client, this)
                    { FeedbackRegionCount = renderingEffectCount };
                MemoryManager.Initialize();
            }
        }

        public void StartEffects(EffectLoadFlags flags)
        {
            // For each flag that is set, the old instance is disposed before the new one is built,
            // so two copies of an effect never run at the same time.
            if (flags.HasFlag(EffectLoadFlags.WaterEffects))
            {
                _sydanexWater?.Dispose();
                _sydanexWater = new(this);
            }
            if (flags.HasFlag(EffectLoadFlags.CloudShadows))
            {
                _cloudShadowEffect?.Dispose();
                _cloudShadowEffect = new(this);
            }
            // Guarded because MemoryManager exists only with modern OpenGL; indexes 0 and 1
            // require a FeedbackRegionCount of at least 2.
            if (ModernOpenGLAvailable)
            {
                if (flags.HasFlag(EffectLoadFlags.TerrainShadows))
                {
                    _terrainShadowEffect?.Dispose();
                    _terrainShadowEffect = new(this, MemoryManager.FeedbackRegions[0]);
                }
                if (flags.HasFlag(EffectLoadFlags.RenderHorizon))
                {
                    _renderHorizonEffect?.Dispose();
                    _renderHorizonEffect = new(this, MemoryManager.FeedbackRegions[1]);
                }
            }
        }

        private EffectLoadFlags _pendingReloadFlags = EffectLoadFlags.None;

        public void RequestReload(EffectLoadFlags flags)
        {
            // The renderer is registered only for the first request of a batch. For example, a
            // WaterEffects request followed by a CloudShadows request registers once, and
            // SafeReload then sees both flags.
            if (_pendingReloadFlags == EffectLoadFlags.None)
                CApi.Event.RegisterRenderer(
                    _reloadRenderer,
                    _reloadRenderer.RenderStage,
                    _reloadRenderer.ProfilingName);
            
            _pendingReloadFlags |= flags;
        }
        
        public void SafeReload()
        {
            // Rebuilds the effects before reloading shaders, then unregisters the renderer and
            // clears the flags, so the next request registers it again.
            StartEffects(_pendingReloadFlags); 
            if (_pendingReloadFlags.HasFlag(EffectLoadFlags.ReloadShaders))
            {
                CApi.Shader.ReloadShaders();
            }
            CApi.Event.UnregisterRenderer(_reloadRenderer, _reloadRenderer.RenderStage);
            _pendingReloadFlags = EffectLoadFlags.None;
        }

        public bool EnsureVersionSupported(int versionUsed)
        {
            bool satisfied = true;
            string rawString = ScreenManager.Platform.GetGLShaderVersionString();
            // Takes the first "digit.digits" group and drops the dot, so "4.60 ..." gives "460".
            // If nothing matches, parsing fails, versionCode stays 0, and the check fails.
            string versionString = Regex.Match(rawString, @"(\d\.\d+)").Groups[1].Value.Replace(".", "");
            _ = int.TryParse(versionString, out int versionCode);
            if (versionUsed > versionCode)
            {
                CApi.Logger.Warning($"[RenriLia] The active OpenGL context is version {versionString} ({rawString}), but version {versionUsed} is required for terrain shadows. Effect will not be loaded.\n");
                satisfied = false;
            }
            return satisfied;
        }

        internal void Log(EnumLogType logtype, string message)
            => CApi.Logger.Log(logtype, message);

        internal void Chat(string message)
            => Client.SendMessageToClient(message);

        public Size2i FetchScreenSize()
        {
            // Screen size is taken from the second framebuffer, not the first.
            var screenSize = CApi.Render.FrameBuffers[1];
            return new Size2i(screenSize.Width, screenSize.Height);
        }       

        public void AddIncludesToShaderRegistry()
        {
            // Use reflection since ShaderRegistry is static and Includes is not exposed.
            var assetList = CApi.Assets.GetManyInCategory("shaderincludes","", "renrilia");
            // Each shader include asset in the mod's domain is stored under its file name,
            // replacing any existing include with the same name.
            var includes = (Dictionary<string, string>)typeof(ShaderRegistry)
                                     .GetField("includes",
                                               System.Reflection.BindingFlags.NonPublic |
                                               System.Reflection.BindingFlags.Static)
                                     .GetValue(null);
            foreach (var asset in assetList) {
                includes[asset.Name] = asset.ToText();
            }
        }

        #region graceful disposal

        bool _disposed;
        protected virtual void Dispose(bool disposing) {
            // Makes repeated Dispose calls, including a later finalizer run, do nothing.
            if (_disposed) return;
            if (disposing) {
                // The renderer is unregistered only on an explicit Dispose, not from the
                // finalizer; the remaining teardown runs in both cases.
                CApi.Event.UnregisterRenderer(_reloadRenderer, _reloadRenderer.RenderStage);
            }
            
            LogInterceptor.Deactivate();
            _patcher?.UnpatchAll(Mod.Info.ModID);
            _reloadRenderer.Dispose();
            _sydanexWater?.Dispose();
            _cloudShadowEffect?.Dispose();
            _terrainShadowEffect?.Dispose();
            _renderHorizonEffect?.Dispose();
            MemoryManager?.Dispose();
            base.Dispose();
            _disposed = true;
        }

        public override void Dispose(){
             Dispose(disposing: true);
             GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Finalizer path: it skips the renderer unregistration but still runs the rest of the
        /// teardown.
        /// </summary>
        ~RenriLiaModSystem(){Dispose(false);}

        #endregion
    }
}

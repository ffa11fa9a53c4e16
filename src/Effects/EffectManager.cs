/*
 * Provides the shared lifecycle for a rendering effect that can be switched on and off in the mod
 * settings. The constructor loads the effect at once when it is enabled, and otherwise defers Load
 * until SetEnabled first sees it turned on. A shader reload or framebuffer rebuild calls
 * StartFirstFrameInitializer, which turns the effect off and clears cached GL state until
 * OnFirstFrameRendered re-reads the setting. GL textures created here are tracked in
 * _newTextureNames and deleted on Dispose. Textures in _textureNames are only referenced. Incoming
 * framebuffer and blend state are cached per caller name.
 */
using System;
using System.Collections.Generic;
using RenriLia.RenriLia;
using RenriLia.Programs;
using RenriLia.Utils;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenriLia.Effects {
    internal abstract class EffectManager : IDisposable {
        /// <summary>
        /// Passed to the EffectInitializer from the base constructor, so overrides must not depend
        /// on subclass constructor bodies.
        /// </summary>
        protected abstract string EffectID { get; }
        protected RenriLiaModSystem _mod;
        protected EffectInitializer? _effectInitializer { get; set; }

        /// <summary>
        /// Set only when constructed disabled; SetEnabled clears it after calling Load, so the
        /// deferred load runs once.
        /// </summary>
        protected bool LoadOnEnabled = false;
        protected bool _disposed = false;
        protected bool _enabled = false;
        protected bool _debug = false;
        protected FrameBufferRef[] _framebuffers = [];
        /// <summary>
        /// Texture ids referenced but not owned; DisposeOwnedTextures never deletes these.
        /// </summary>
        protected Dictionary<string, int> _textureNames = [];
        /// <summary>
        /// Texture ids generated by GetTextureID and owned by this manager; each is deleted by
        /// TryDeleteOwnedTexture or DisposeOwnedTextures.
        /// </summary>
        protected Dictionary<string, int> _newTextureNames = [];
        /// <summary>
        /// Per-name cache of the draw framebuffer that was bound when a pass first ran; cleared by
        /// StartFirstFrameInitializer.
        /// </summary>
        protected Dictionary<string, int> _incomingBoundFBOs = [];
        protected Dictionary<string, int[]> _incomingBlendStates = [];

        /// <summary>
        /// Runs abstract members (EffectID, SubscribeToEnabled, GetEnabled, and possibly
        /// LoadEffect) before any derived constructor body, so the state they read must come from
        /// field initializers.
        /// </summary>
        public EffectManager(RenriLiaModSystem mod) {
            _mod = mod;
            _effectInitializer = new(mod, this, EffectID);
            SubscribeToEnabled();
            if (!GetEnabled()) {
                LoadOnEnabled = true;
                return;
            } else {
                Load();
            }
        }
        /// <summary>
        /// Hooks the rebuild and reload events before LoadEffect, so later rebuilds reach the
        /// subclass handlers.
        /// </summary>
        public void Load() {
            _mod.Events.OnRebuildFrameBuffers += OnRebuildFrameBuffers;
            _mod.CApi.Event.ReloadShader += OnReloadShaders;

            LoadEffect();
        }
        protected abstract void LoadEffect();
        protected void StartFirstFrameInitializer() {
            // Guarded so that a shader reload and a framebuffer rebuild in the same frame register
            // the initializer only once.
            if (!_effectInitializer.Registered) {
                // Keeps the effect off until OnFirstFrameRendered calls SetEnabled again.
                _enabled = false;
                _incomingBoundFBOs.Clear();
                _textureNames.Clear();
                ClearExternalReferences();
                _effectInitializer.Register();
            }
        }
        protected virtual void ClearExternalReferences() { }
        internal virtual void OnFirstFrameRendered() {
            SetEnabled();
        }
        public abstract bool SetupShaders();
        protected virtual bool OnReloadShaders() {
            StartFirstFrameInitializer();
            return SetupShaders();
        }
        protected virtual void OnRebuildFrameBuffers() {
            StartFirstFrameInitializer();
            SetupFramebuffers();
        }

        protected abstract void SetupFramebuffers();
        protected virtual void SetEnabled() {
            _enabled = GetEnabled();
            if (_enabled && LoadOnEnabled) {
                Load();
                LoadOnEnabled = false;
            }
        }
        // While a first-frame pass is pending the effect stays off; that pass reads the settings.
        protected void OnEnabledChanged(bool e) {
            if (!_effectInitializer.Registered) SetEnabled();
        }
        protected abstract bool GetEnabled();
        protected abstract void SubscribeToEnabled();
        /// <summary>
        /// The regex matches a CS_*_ENABLED define of any name, so every such define is removed
        /// from both stages before one is appended. For example, ("HORIZON", true) leaves a single
        /// "#define CS_HORIZON_ENABLED 1" line.
        /// </summary>
        public static void UpdateProgramEnabledPrefix(IShaderProgram program, string enabled_name, bool enabled_bool, bool compile = true) {
            program.FragmentShader.PrefixCode = ShaderPrefixRegex.CSEnabled().Replace(program.FragmentShader.PrefixCode, "");
            program.FragmentShader.PrefixCode += $"#define CS_{enabled_name}_ENABLED {(enabled_bool ? (byte)1 : (byte)0)}\r\n";
            program.VertexShader.PrefixCode = ShaderPrefixRegex.CSEnabled().Replace(program.VertexShader.PrefixCode, "");
            program.VertexShader.PrefixCode += $"#define CS_{enabled_name}_ENABLED {(enabled_bool ? (byte)1 : (byte)0)}\r\n";
            if (compile) program.Compile();
        }

        /// <summary>
        /// Returns the owned id stored under texName, or generates a new GL texture and records it
        /// as owned.
        /// </summary>
        protected virtual int GetTextureID(string texName) {
            if (_newTextureNames.TryGetValue(texName, out var tex)) {
                return tex;
            }

            int t = GL.GenTexture();

            _newTextureNames.Add(texName, t);
            return t;
        }
        /// <summary>
        /// The binding is read from GL only on the first call for a name; later calls return that
        /// stored id.
        /// </summary>
        protected virtual int FetchCurrentFBO(string name) {
            if (_incomingBoundFBOs.TryGetValue(name, out int val))
                return val;
            var incomingFBO = new int[1];
            GL.GetInteger(GetPName.DrawFramebufferBinding, incomingFBO);
            _incomingBoundFBOs[name] = incomingFBO[0];
            return _incomingBoundFBOs[name];
        }
        /// <summary>
        /// Stored as [blend enabled 0 or 1, source factor, destination factor]. After the first
        /// read for a name, the stored array is returned unchanged.
        /// </summary>
        protected virtual int[] FetchCurrentBlendState(string name) {
            if (_incomingBlendStates.TryGetValue(name, out int[] val))
                return val;
            int blend_enabled = GL.IsEnabled(EnableCap.Blend) ? 1 : 0;
            var ar = new int[1];
            GL.GetInteger(GetPName.BlendSrc, ar);
            int blend_src = ar[0];
            GL.GetInteger(GetPName.BlendDst, ar);
            int blend_dst = ar[0];
            _incomingBlendStates[name] = [blend_enabled, blend_src, blend_dst];
            return _incomingBlendStates[name];
        }
        protected virtual void DisposeManaged() { }
        protected virtual void DisposeUnmanaged() { }

        protected virtual void TryDeleteOwnedTexture(string name) {
            if (_newTextureNames.TryGetValue(name, out int tex)) {
                GL.DeleteTexture(tex);
                _newTextureNames.Remove(name);
            }
        }
        protected virtual void DisposeOwnedTextures() {
            foreach (var texName in _newTextureNames.Keys) {
                GL.DeleteTexture(_newTextureNames[texName]);
                _newTextureNames.Remove(texName);
            }
        }
        /// <summary>
        /// Refills the array with the same number of null slots, so enum-indexed slots stay valid
        /// for the next setup.
        /// </summary>
        protected virtual void DisposeOwnedFramebuffers() {
            foreach (var framebuffer in _framebuffers) {
                if (framebuffer != null) _mod.Platform.DisposeFrameBuffer(framebuffer, false);
            }
            _framebuffers = new FrameBufferRef[_framebuffers.Length];
        }
        /// <summary>
        /// Everything is released only from Dispose: the finalizer thread has no GL context, so
        /// there the GL objects are left to the context's end.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            // Makes repeated Dispose calls no-ops.
            if (_disposed) return;

            if (disposing) {
                _mod.Events.OnRebuildFrameBuffers -= OnRebuildFrameBuffers;
                _mod.CApi.Event.ReloadShader -= OnReloadShaders;
                _effectInitializer.Dispose();
                DisposeManaged();

                DisposeOwnedTextures();
                DisposeOwnedFramebuffers();
                DisposeUnmanaged();
            }

            _disposed = true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~EffectManager() {
            Dispose(false);
        }
    }
}

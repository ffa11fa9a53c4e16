/*
 * Draws cloud shadows by reading the cloud mod's cloud texture and turning it into a blurred
 * shadow map that the patched world shaders sample. On the first rendered frame it takes the cloud
 * renderer from the cloud mod system by reflection and sizes every cloud texture from its tile
 * length. OnOIT tracks wind and player movement on each of its calls, shifts the shadow origin,
 * and decides through _updateCloudShadowmap whether a refresh is due. When a refresh is due, OnOIT
 * downsamples the cloudmap, OnShadowFar runs the shadow march compute pass, and OnOpaque blurs the
 * march result into the shadow map in two passes. The fog and light uniform hook then binds that
 * map to texture unit 10 and passes the cloud space origin and sizes to each patched program.
 */
using System.Linq;
using System.Collections.Generic;
using System.Numerics;
using System;

using OpenTK.Graphics.OpenGL;

using RenriLia.Utils;
using RenriLia.Patches;
using RenriLia.Programs;

using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.API.MathTools;

using FluffyClouds;
using static RenriLia.Utils.Constants;

namespace RenriLia.Effects
{
    /// <summary>
    /// Owns four GPU textures, two framebuffers, three shader programs and three renderers, and
    /// releases them through DisposeManaged and DisposeUnmanaged.
    /// </summary>
    internal class CloudShadowEffect : EffectManager
    {
        /// <summary>
        /// Screen size recorded in SetupFramebuffers; OnOpaque restores the viewport to it after
        /// drawing into the smaller shadow map.
        /// </summary>
        private Size2i _screenSize;
        /// <summary>
        /// Quad mesh drawn by both blur passes; it is uploaded in LoadEffect and deleted in
        /// DisposeUnmanaged.
        /// </summary>
        private MeshRef? _quad;
        private CloudShadowMapShaderProgram? _cloudShadowMapProgram;
        private CloudShadowBlurShaderProgram? _cloudShadowBlurProgram;
        private CloudmapMipShaderProgram? _cloudmapMipProgram;
        /// <summary>
        /// Filled in LoadEffect and registered there, then unregistered and disposed in
        /// DisposeManaged.
        /// </summary>
        readonly List<SydanexRenderer> _renderers = [];

        /// <summary>
        /// Stays null until OnFirstFrameRendered finds the cloud mod's map; ClearExternalReferences
        /// sets it back to null so that it is looked up again.
        /// </summary>
        private CloudRendererMap? _cloudmapRenderer;

        /// <summary>
        /// These handles are keys into _newTextureNames: march holds the compute output, blur holds
        /// the first blur pass, and shadow map holds the final blended result.
        /// </summary>
        private const string CloudShadowMarchHandle = "cloudshadowmarch";
        private const string CloudShadowBlurHandle = "cloudshadowblur";
        private const string CloudShadowMapHandle = "cloudshadowmap";
        private const string CloudmapMipHandle = "cloudmapmip";

        private bool _shadowsSettingEnabled = false; // disabled until shadows are checked
        /// <summary>
        /// Kept in a field so that DisposeManaged can remove the same delegate instance it added.
        /// </summary>
        private OnSettingsChanged<int>? _shadowQualityWatcher;
        /// <summary>
        /// Row index into MipConstants: 0 for a tile length of 96 or more, 1 for 48 to 95, and 2
        /// below 48.
        /// </summary>
        private int _mipIdx = 0;
        private int _cloudmapSize;

        private const int CloudShadowMapScaleFactor = 4;
        /// <summary>
        /// Side length of the square shadow textures, equal to the tile length times the scale
        /// factor; a tile length of 64 gives 256 by 256 texels.
        /// </summary>
        private int _cloudShadowMapSize;

        public CloudShadowEffect(RenriLia.RenriLiaModSystem mod) : base(mod) { }

        #region Adding Clouds to the Picture
        /// <summary>
        /// OnOIT sets this when its timer reaches zero; OnShadowFar and OnOpaque skip their work
        /// while it is false.
        /// </summary>
        private bool _updateCloudShadowmap = false;
        /// <summary>
        /// Values from the previous OnOIT call, subtracted from the current ones to get per-frame
        /// deltas.
        /// </summary>
        private Vec2i _prevCenter = new(0, 0);
        private Vec3d _prevPos = new(0, 0, 0);
        private Vec2d _prevOffset = new(0, 0);

        /// <summary>
        /// Shadow origin in cloud tile units, sent to the shaders as cloudspaceOrigin; OnOIT keeps
        /// X and Z wrapped into (-cloudmapSize, 0].
        /// </summary>
        private Vec3d _cloudShadowOrigin = new(0, 0, 0);

        /// <summary>
        /// Fractional wind movement in tiles; whole tiles are moved out of it into _windTileOffset.
        /// </summary>
        private Vec2d _windOffset = new(0, 0);
        private Vec2i _windTileOffset = new(0, 0);
        /// <summary>
        /// Sum of the cloud center tile moves since the last reset.
        /// </summary>
        private Vec2i _playerOffset = new(0, 0);
        /// <summary>
        /// Offset in texture coordinates that the second blur pass reads with, taken from the tile
        /// offsets at each refresh.
        /// </summary>
        private Vec2f _writeOffset = new(0, 0);

        /// <summary>
        /// Counts down once per OnOIT call, and a refresh happens at zero. Starting at 20, the
        /// first refresh lands on the 21st call; after that the timer is set to 10, so a refresh
        /// happens every 11th call.
        /// </summary>
        private int _cloudShadowmapUpdateTimer = 20;
        #endregion

        protected override string EffectID => "CloudShadows";

        /// <summary>
        /// Creates no cloud textures, because their size depends on the cloud renderer, which is
        /// only found on the first rendered frame.
        /// </summary>
        protected override void LoadEffect()
        {
            _mod.Mod.Logger.Notification("[SydanexsShadow] Initializing shadow effects.");
            // One framebuffer slot for each name in the enum; SetupCloudShadowFramebuffers indexes
            // this array, so it must exist first.
            _framebuffers = new FrameBufferRef[Enum.GetNames(typeof(EnumShadowEffectsFBO)).Length];
            _mod.Events.OnShaderProgramLoaded += OnShaderProgramLoaded;
            _mod.Events.OnUpdatingFogAndLightProgramUniforms += OnUpdatingFogAndLightProgramUniforms;
            _mod.Events.OnInitCloudmapTiles += OnInitCloudmapTiles;

            _renderers.Add(new SydanexRenderer(RenderParams.CloudShadowMap, OnShadowFar));
            _renderers.Add(new SydanexRenderer(RenderParams.CloudShadowBlur, OnOpaque));
            _renderers.Add(new SydanexRenderer(RenderParams.CloudmapMip, OnOIT));

            // A vanilla shadow quality of 0 turns the cloud shadow passes off; the watcher below
            // keeps the flag current.
            _shadowsSettingEnabled = _mod.CApi.Settings.Int.Get("shadowMapQuality") > 0;
            _shadowQualityWatcher = OnShadowQualityChanged;
            _mod.CApi.Settings.Int.AddWatcher("shadowMapQuality", _shadowQualityWatcher);

            foreach (var renderer in _renderers)
                _mod.CApi.Event.RegisterRenderer(renderer, renderer.RenderStage, renderer.ProfilingName);
            _quad = _mod.CApi.Render.UploadMesh(QuadMeshUtil.GetQuad());

            SetupFramebuffers();
            // Once the client has started, shader setup is left to the requested reload. Before
            // that, the shaders are built here and the first-frame hook is armed to read the cloud
            // map.
            if (_mod.ClientStarted) _mod.RequestReload(EffectLoadFlags.ReloadShaders);
            else
            {
                SetupShaders();
                StartFirstFrameInitializer();
            }
        }

        /// <summary>
        /// Cloud shadows run only when both the general shadow effects setting and the cloud shadow
        /// setting are on.
        /// </summary>
        protected override bool GetEnabled() => _mod.ModSettings.ShadowEffectsEnabled && _mod.ModSettings.CloudShadowsEnabled;

        /// <summary>
        /// Both settings route to the same handler, so changing either one re-evaluates GetEnabled.
        /// </summary>
        protected override void SubscribeToEnabled()
        {
            _mod.ModSettings.OnShadowEffectsEnabledChanged += OnEnabledChanged;
            _mod.ModSettings.OnCloudShadowsEnabledChanged += OnEnabledChanged;
        }

        /// <summary>
        /// Disposes and rebuilds each program, so a reload replaces the old programs instead of
        /// adding new ones. The march and mip programs load as compute shaders, and the blur
        /// program registers as an engine file shader. Compile or load errors are logged and
        /// rethrown, so true is returned only when all three programs loaded.
        /// </summary>
        public override bool SetupShaders()
        {
            try
            {
                _cloudShadowMapProgram?.Dispose();
                _cloudShadowMapProgram = new CloudShadowMapShaderProgram(_mod);
                ShaderProgramCompute.LoadComputeShader(CloudShadowMapHandle, _cloudShadowMapProgram);
                _cloudShadowMapProgram.Initialize();
                
                _cloudShadowBlurProgram?.Dispose();
                _cloudShadowBlurProgram = new CloudShadowBlurShaderProgram(_mod);
                _mod.CApi.Shader.RegisterFileShaderProgram(CloudShadowBlurHandle, _cloudShadowBlurProgram);
                _cloudShadowBlurProgram.Initialize();

                _cloudmapMipProgram?.Dispose();
                _cloudmapMipProgram = new CloudmapMipShaderProgram(_mod);
                ShaderProgramCompute.LoadComputeShader(CloudmapMipHandle, _cloudmapMipProgram);
                _cloudmapMipProgram.Initialize();
            } catch (Exception e) when (e is ShaderCompileException or ShaderLoadException)
            {
                _mod.Mod.Logger.Error(e);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Only disposes the owned framebuffers and records the screen size; the cloud textures are
        /// built later by SetupCloudShadowFramebuffers.
        /// </summary>
        protected override void SetupFramebuffers()
        {
            DisposeOwnedFramebuffers();
            _screenSize = RenriLia.RenriLiaModSystem.Instance.FetchScreenSize();
        }

        /// <summary>
        /// Builds the cloudmap mip texture (RGBA16F at image unit 1), the march texture (R16F at
        /// unit 2), the blur texture (R16F at unit 4 plus a framebuffer) and the shadow map (R16F
        /// at unit 3 plus a framebuffer). Each old texture and framebuffer is deleted first, so a
        /// rebuild at a new tile length replaces them.
        /// </summary>
        private void SetupCloudShadowFramebuffers()
        {
            _cloudmapSize = _cloudmapRenderer!.CloudTileLength;
            _cloudShadowMapSize = _cloudmapSize * CloudShadowMapScaleFactor;
            // Worked examples: a tile length of 128 gives index 0, 64 gives 1, and 32 gives 2.
            _mipIdx = _cloudmapSize >= 48 ? _cloudmapSize >= 96 ? 0 : 1 : 2;
            if (_debug) _mod.CApi.Logger.Notification($"Setting cloudmap size to {_cloudmapSize} and mip size to {MipConstants[_mipIdx][0]}");

            try
            {
                TryDeleteOwnedTexture(CloudmapMipHandle);
                GetTextureID(CloudmapMipHandle);
                GL.BindTexture(TextureTarget.Texture2D, _newTextureNames[CloudmapMipHandle]);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Nearest);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Nearest);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f, MipConstants[_mipIdx][0], MipConstants[_mipIdx][1], 0, PixelFormat.Rgba, PixelType.HalfFloat, IntPtr.Zero);
                GL.BindImageTexture(1, _newTextureNames[CloudmapMipHandle], 0, false, 0, TextureAccess.ReadWrite, SizedInternalFormat.Rgba16f);

                TryDeleteOwnedTexture(CloudShadowMarchHandle);
                GetTextureID(CloudShadowMarchHandle);
                GL.BindTexture(TextureTarget.Texture2D, _newTextureNames[CloudShadowMarchHandle]);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMagFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                // For a tile length of 64, this allocates a 256 by 256 single-channel half-float
                // texture with no initial data.
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R16f, _cloudShadowMapSize, _cloudShadowMapSize, 0, PixelFormat.Red, PixelType.HalfFloat, IntPtr.Zero);
                // The march compute program writes its result through image unit 2.
                GL.BindImageTexture(2, _newTextureNames[CloudShadowMarchHandle], 0, true, 0, TextureAccess.ReadWrite, SizedInternalFormat.R16f);

                TryDeleteOwnedTexture(CloudShadowBlurHandle);
                GetTextureID(CloudShadowBlurHandle);
                // The previous blur framebuffer is disposed before a new one takes its slot.
                if (_framebuffers[(int)EnumShadowEffectsFBO.CloudShadowBlur] != null)
                    _mod.Platform.DisposeFrameBuffer(_framebuffers[(int)EnumShadowEffectsFBO.CloudShadowBlur], false);
                var cloudShadowBlurFramebuffer = new FrameBufferRef
                {
                    FboId = GL.GenFramebuffer(),
                    Width = _cloudShadowMapSize,
                    Height = _cloudShadowMapSize,
                    ColorTextureIds = [_newTextureNames[CloudShadowBlurHandle]]
                };

                GL.BindFramebuffer(FramebufferTarget.Framebuffer, cloudShadowBlurFramebuffer.FboId);
                GL.BindTexture(TextureTarget.Texture2D, _newTextureNames[CloudShadowBlurHandle]);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMagFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R16f, _cloudShadowMapSize, _cloudShadowMapSize, 0, PixelFormat.Red, PixelType.HalfFloat, IntPtr.Zero);
                // This texture is both the colour target of the first blur pass and, on texture
                // unit 1, the source of the second pass.
                GL.BindImageTexture(4, _newTextureNames[CloudShadowBlurHandle], 0, true, 0, TextureAccess.ReadWrite, SizedInternalFormat.R16f);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _newTextureNames[CloudShadowBlurHandle], 0);
                GL.DrawBuffers(1, [DrawBuffersEnum.ColorAttachment0]);
                // The status is checked while this framebuffer is still bound. An incomplete one
                // throws before the slot is assigned, and the catch below logs the exception and
                // rethrows it.
                var code = GL.Ext.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
                if (code != FramebufferErrorCode.FramebufferComplete) throw new IncompleteFramebufferException($"[SydanexShadow] Could not create cloud shadow processing framebuffer: {code}");
                _framebuffers[(int)EnumShadowEffectsFBO.CloudShadowBlur] = cloudShadowBlurFramebuffer;
                // Binds the default framebuffer again, so later engine draws do not land in this
                // one.
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

                TryDeleteOwnedTexture(CloudShadowMapHandle);
                GetTextureID(CloudShadowMapHandle);
                if (_framebuffers[(int)EnumShadowEffectsFBO.CloudShadowMap] != null)
                    _mod.Platform.DisposeFrameBuffer(_framebuffers[(int)EnumShadowEffectsFBO.CloudShadowMap], false);
                var cloudShadowMapFramebuffer = new FrameBufferRef
                {
                    FboId = GL.GenFramebuffer(),
                    Width = _cloudShadowMapSize,
                    Height = _cloudShadowMapSize,
                    ColorTextureIds = [_newTextureNames[CloudShadowMapHandle]]
                };

                GL.BindFramebuffer(FramebufferTarget.Framebuffer, cloudShadowMapFramebuffer.FboId);
                GL.BindTexture(TextureTarget.Texture2D, _newTextureNames[CloudShadowMapHandle]);
                // Allocates only level 0. The lower levels come from GenerateTextureMipmap after
                // each blur, and the trilinear min filter samples them.
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R16f, _cloudShadowMapSize, _cloudShadowMapSize, 0, PixelFormat.Red, PixelType.HalfFloat, IntPtr.Zero);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                // Caps the mip chain at level 4; a 256 texel map ends at 16 texels.
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, 4);
                // Image unit 3 exposes level 0 of the final map to compute shaders.
                GL.BindImageTexture(3, _newTextureNames[CloudShadowMapHandle], 0, true, 0, TextureAccess.ReadWrite, SizedInternalFormat.R16f);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _newTextureNames[CloudShadowMapHandle], 0);
                GL.DrawBuffers(1, [DrawBuffersEnum.ColorAttachment0]);
                code = GL.Ext.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
                if (code != FramebufferErrorCode.FramebufferComplete) throw new IncompleteFramebufferException($"[SydanexShadow] Could not create cloud shadow map framebuffer: {code}");
                _framebuffers[(int)EnumShadowEffectsFBO.CloudShadowMap] = cloudShadowMapFramebuffer;
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            } catch (IncompleteFramebufferException e)
            {
                _mod.CApi.Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Patches every program whose pass name is in ShadowingShaderProgram with the cloud shadow
        /// code, using the watermark. An invalid patch is logged and rethrown.
        /// </summary>
        private void OnShaderProgramLoaded(ShaderProgram program)
        {
            if (Constants.ShadowingShaderProgram.Contains(program.PassName))
            {
                try
                {
                    ShaderPatcher.PatchShaderProgram(program, CloudShadowShaderPatches.s_cloudShadowPatches, CloudShadowShaderPatches.s_patchWatermark);
                } catch (InvalidPatchException e)
                {
                    _mod.Mod.Logger.Error(e);
                    throw;
                }

                // The Contains check keeps the define from being appended twice when the same
                // program loads again.
                if (program.PassName == "standard" && !program.FragmentShader.PrefixCode.Contains("CS_ISSTANDARD"))
                    program.FragmentShader.PrefixCode += "#define CS_ISSTANDARD 1 \r\n";
            }
        }

        // This is the glue that connects all my stuff back to the shaders.
        private void OnUpdatingFogAndLightProgramUniforms(ShaderProgramBase program)
        {
            // Only programs that the patches gave a cloudshadowsEnabled uniform are touched, and
            // only after the shadow map texture has been created.
            if (program.HasUniform("cloudshadowsEnabled") && _newTextureNames.TryGetValue(CloudShadowMapHandle, out int cloudShadowMap))
            {
                // The sampler always points at unit 10, whether cloud shadows are on or off, which
                // matches the texture bound below.
                program.Uniform("cloudShadowmap", 10);
                // UniformsReady turns true only after OnShadowFar has fed the map program, so the
                // shaders get SunPosition, CloudStart and the other values only once they have
                // been set.
                if (_enabled && _mod.ModSettings.ShadowEffectsEnabled && _mod.ModSettings.CloudShadowsEnabled && _cloudShadowMapProgram!.UniformsReady)
                {
                    GL.ActiveTexture(TextureUnit.Texture10);
                    GL.BindTexture(TextureTarget.Texture2D, cloudShadowMap);
                    program.Uniform("sunPosition", _cloudShadowMapProgram!.SunPosition);
                    program.Uniform("cloudshadowsEnabled", 1);
                    program.Uniform("cloudShadowStyle", _mod.ModSettings.CloudShadowStyle);
                    program.Uniform("cloudShadowMax", _mod.ModSettings.CloudShadowMax);

                    // Convert from doubles to floats
                    program.Uniform("cloudspaceOrigin", _cloudShadowOrigin.ToVec3f());

                    program.Uniform("cloudmapSize", _cloudmapSize);
                    program.Uniform("cloudTileSize", _cloudmapRenderer!.CloudTileSize);
                    program.Uniform("cloudStart", _cloudShadowMapProgram!.CloudStart);
                    program.Uniform("cloudRange", _cloudShadowMapProgram!.CloudRange);
                    program.Uniform("cloudshadowK", _cloudShadowMapProgram!.K);
                } else
                {
                    // Otherwise the patched shader code is told to skip cloud shadows for this
                    // draw.
                    program.Uniform("cloudshadowsEnabled", 0);
                }
            }
        }

        /// <summary>
        /// After this, OnFirstFrameRendered finds the cloud renderer again through reflection.
        /// </summary>
        protected override void ClearExternalReferences() => _cloudmapRenderer = null;

        // The cloud mod rebuilt its map, maybe with a new texture and tile length: the next frame
        // fetches it again and resizes the maps, as the first frame did.
        private void OnInitCloudmapTiles(CloudRendererMap map) => StartFirstFrameInitializer();

        /// <summary>
        /// Reads the private instance field "map" of the cloud mod system. If it is missing, the
        /// method returns without building textures or enabling the effect. Otherwise it binds the
        /// cloud texture read-only at image unit 0, rebuilds the textures for the current tile
        /// length, and enables the effect.
        /// </summary>
        internal override void OnFirstFrameRendered()
        {
            if (_cloudmapRenderer == null)
            {
                var sys = _mod.CApi.ModLoader.GetModSystem<FluffyCloudsModSystem>();
                _cloudmapRenderer = (CloudRendererMap?)sys.GetType().GetField("map", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(sys);
                if (_cloudmapRenderer == null) return;
            }
            _textureNames["cloudmap"] = _cloudmapRenderer.TextureMap;
            GL.BindImageTexture(0, _textureNames["cloudmap"], 0, false, 0, TextureAccess.ReadOnly, SizedInternalFormat.Rgba32f);

            SetupCloudShadowFramebuffers();
            SetEnabled();
        }

        internal void OnShadowFar()
        {
            // Skips when no refresh is due, vanilla shadows are off, the effect is disabled, the
            // game is paused, or the sun is below the horizon (Y < 0).
            if (!_updateCloudShadowmap || !_shadowsSettingEnabled || !_enabled || !_mod.ModSettings.CloudShadowsEnabled || _mod.Client.IsPaused || _mod.CApi.Render.ShaderUniforms.SunPosition3D.Y < 0) return;

            _cloudShadowMapProgram!.SunPosition = _mod.CApi.Render.ShaderUniforms.SunPosition3D;
            _cloudShadowMapProgram.CloudmapMipSize = MipConstants[_mipIdx][0];
            _cloudShadowMapProgram.ShadowmapSize = _cloudShadowMapSize;
            _cloudShadowMapProgram.MapSizeScaleFactor = CloudShadowMapScaleFactor;
            // From here on, the uniform hook sends cloud shadow values to the world shaders.
            _cloudShadowMapProgram.UniformsReady = true;

            if (_debug) GL.PushDebugGroup(DebugSourceExternal.DebugSourceApplication, 0, -1, "Sydanex: Rendering cloud shadow map");
            _cloudShadowMapProgram!.Use();
            // The group count on each axis is the MipConstants entry scaled by the same factor as
            // the map size. The barrier makes the image writes visible before the march texture is
            // read.
            GL.DispatchCompute(MipConstants[_mipIdx][4] * CloudShadowMapScaleFactor, MipConstants[_mipIdx][4] * CloudShadowMapScaleFactor, 1);
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderImageAccessBarrierBit);
            _cloudShadowMapProgram.Stop();
            if (_debug) GL.PopDebugGroup();
        }

        /// <summary>
        /// Runs a two-pass blur. The first pass reads the march texture along axis 0 and overwrites
        /// the blur texture. The second pass reads the blur texture along axis 1, shifted by
        /// _writeOffset, and blends the result into the shadow map. Afterwards it restores the
        /// saved blend state, framebuffer and viewport.
        /// </summary>
        internal void OnOpaque()
        {
            if (!_updateCloudShadowmap || !_shadowsSettingEnabled || !_enabled || !_mod.ModSettings.CloudShadowsEnabled || _mod.Client.IsPaused || _mod.CApi.Render.ShaderUniforms.SunPosition3D.Y < 0) return;
            if (_debug) GL.PushDebugGroup(DebugSourceExternal.DebugSourceApplication, 0, -1, "Sydanex: Blurring cloud shadow map");

            // The framebuffer and blend state are saved before any change, so that the end of the
            // method can put them back.
            var prevFbo = FetchCurrentFBO("DrawCloudShadow");
            var blendState = FetchCurrentBlendState("DrawCloudShadow");

            var cloudShadowMarchTexture = _newTextureNames[CloudShadowMarchHandle];
            var cloudShadowBlurTexture = _newTextureNames[CloudShadowBlurHandle];

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, cloudShadowMarchTexture);
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, cloudShadowBlurTexture);
            GL.Viewport(0, 0, _cloudShadowMapSize, _cloudShadowMapSize);

            _cloudShadowBlurProgram!.AxisLength = _cloudShadowMapSize;
            _cloudShadowBlurProgram.CloudShadowStyle = _mod.ModSettings.CloudShadowStyle;
            _cloudShadowBlurProgram!.Use();
            // With blending off, the first pass fully replaces the blur texture.
            GL.Disable(EnableCap.Blend);

            _mod.CApi.Render.FrameBuffer = _framebuffers[(int)EnumShadowEffectsFBO.CloudShadowBlur];
            _cloudShadowBlurProgram.Axis = 0;
            _cloudShadowBlurProgram.SourceTexture = 0;
            _cloudShadowBlurProgram.ReadOffset = new Vec2f(0, 0);
            _mod.CApi.Render.RenderMesh(_quad);
            
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.ConstantAlpha, BlendingFactor.OneMinusConstantAlpha);
            // Each refresh adds 5% of the new value to 95% of the old one; an old value of 1.0 and
            // a new value of 0.0 give 0.95.
            GL.BlendColor(1f, 1f, 1f, 0.05f);

            _mod.CApi.Render.FrameBuffer = _framebuffers[(int)EnumShadowEffectsFBO.CloudShadowMap];
            _cloudShadowBlurProgram.Axis = 1;
            _cloudShadowBlurProgram.SourceTexture = 1;
            _cloudShadowBlurProgram.ReadOffset = _writeOffset;
            _mod.CApi.Render.RenderMesh(_quad);
            _cloudShadowBlurProgram!.Stop();

            // Level 0 has just changed, so the whole mip chain is rebuilt from it.
            GL.GenerateTextureMipmap(_newTextureNames[CloudShadowMapHandle]);

            // blendState[0] is the enabled flag, and [1] and [2] are the source and destination
            // factors.
            if (blendState[0] == 0) GL.Disable(EnableCap.Blend); else GL.Enable(EnableCap.Blend);
            GL.BlendFunc((BlendingFactor)blendState[1], (BlendingFactor)blendState[2]);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
            GL.Viewport(0, 0, _screenSize.Width, _screenSize.Height);
            if (_debug) GL.PopDebugGroup();
        }

        /// <summary>
        /// Unlike the other two handlers, this one runs its tracking every frame without a pending
        /// refresh and only needs the sun above the horizon; the mip dispatch at the end still
        /// waits for a refresh.
        /// </summary>
        internal void OnOIT()
        {
            if (!_shadowsSettingEnabled || !_enabled || !_mod.ModSettings.CloudShadowsEnabled || _mod.Client.IsPaused || _mod.CApi.Render.ShaderUniforms.SunPosition3D.Y < 0) return;
            _cloudmapMipProgram!.CloudmapMipSize = MipConstants[_mipIdx][0];

            var player = _mod.Client.EntityPlayer.Pos.XYZ;
            var center = _cloudmapRenderer!.committedState.CenterTilePos.XZ;
            // Converts the wind offset into tiles; a wind offset of 300 with a tile size of 50 is
            // 6 tiles.
            var windOffset = new Vec2d(_cloudmapRenderer.windOffsetX, _cloudmapRenderer.windOffsetZ) / (float)_cloudmapRenderer.CloudTileSize;
            var centerDelta = (center - _prevCenter);

            // A center jump of more than 10 tiles in either direction, as after a teleport, resets
            // every accumulated offset and forces a redraw instead of adding the jump on.
            if (Math.Abs(centerDelta.X) > 10 || Math.Abs(centerDelta.Y) > 10)
            {
                _cloudShadowOrigin.X = -_cloudmapSize / 2f;
                _cloudShadowOrigin.Z = -_cloudmapSize / 2f;
                _windOffset = new Vec2d(0, 0);
                _windTileOffset = new Vec2i(0, 0);
                _playerOffset = new Vec2i(0, 0);
                _cloudShadowmapUpdateTimer = 0;
            } else
            {
                _playerOffset += centerDelta;

                var windDelta = windOffset - _prevOffset;
                var windDeltaSign = new Vec2i(Math.Sign(windDelta.X), Math.Sign(windDelta.Y));
                _windOffset += windDelta;

                // When this frame's step points against the sign of the total wind offset, one
                // tile is counted in the step's direction and the step is corrected by it. For
                // example, going from 0.9 to 0.1 gives a step of -0.8; the tile offset drops by 1,
                // the step becomes 0.2, and a refresh is forced.
                if (windDeltaSign.X != Math.Sign(windOffset.X))
                {
                    _windTileOffset.X += windDeltaSign.X;
                    windDelta.X -= windDeltaSign.X;
                    _cloudShadowmapUpdateTimer = 0;
                }
                if (windDeltaSign.Y != Math.Sign(windOffset.Y))
                {
                    _windTileOffset.Y += windDeltaSign.Y;
                    windDelta.Y -= windDeltaSign.Y;
                    _cloudShadowmapUpdateTimer = 0;
                }
                // When the accumulated fraction reaches a full tile in the direction of motion,
                // the tile moves out of it. For example, 1.03 moving positive becomes tile +1 with
                // 0.03 left.
                if (_windOffset.X * windDeltaSign.X >= 1)
                {
                    _windTileOffset.X += windDeltaSign.X;
                    _windOffset.X -= windDeltaSign.X;
                    _cloudShadowmapUpdateTimer = 0;
                }
                if (_windOffset.Y * windDeltaSign.Y >= 1)
                {
                    _windTileOffset.Y += windDeltaSign.Y;
                    _windOffset.Y -= windDeltaSign.Y;
                    _cloudShadowmapUpdateTimer = 0;
                }

                // The origin follows the wind and moves against the player's movement, both
                // measured in tiles.
                _cloudShadowOrigin.X += windDelta.X;
                _cloudShadowOrigin.Z += windDelta.Y;

                _cloudShadowOrigin -= (player - _prevPos) / (float)_cloudmapRenderer.CloudTileSize;
            }
            _cloudShadowOrigin.Y = _cloudmapRenderer.offset.Y - _mod.Client.EntityPlayer.LocalEyePos.Y - _cloudmapRenderer.CloudTileSize;
            if (_cloudShadowmapUpdateTimer == 0)
            {
                _updateCloudShadowmap = true;
                // The write offset is the summed tile offsets divided by the map size; with a wind
                // tile offset of 3, a player offset of 1 and a size of 64, it is 4/64 = 0.0625.
                _writeOffset = (new Vec2f(_windTileOffset.X, _windTileOffset.Y) + _playerOffset) / _cloudmapSize;
            } else
                _updateCloudShadowmap = false;
            // A positive timer counts down by one. At zero it jumps to 10, so refreshes come every
            // 11th call.
            _cloudShadowmapUpdateTimer -= _cloudShadowmapUpdateTimer > 0 ? 1 : -10;
            // Subtracting one size, then the size times the truncated quotient, wraps the value
            // into (-size, 0]. With a size of 64, -32 stays -32, 10 becomes -54, and 0 stays 0.
            _cloudShadowOrigin.X -= _cloudmapSize;
            _cloudShadowOrigin.X -= _cloudmapSize * (int)(_cloudShadowOrigin.X / _cloudmapSize);
            _cloudShadowOrigin.Z -= _cloudmapSize;
            _cloudShadowOrigin.Z -= _cloudmapSize * (int)(_cloudShadowOrigin.Z / _cloudmapSize);
            // Stored for the deltas on the next call.
            _prevOffset = windOffset;
            _prevCenter = center;
            _prevPos = player;

            if (!_updateCloudShadowmap) return;
            if (_debug) GL.PushDebugGroup(DebugSourceExternal.DebugSourceApplication, 0, -1, "Sydanex: Cloudmap mipping");
            _cloudmapMipProgram!.Use();
            // Two downsampling dispatches with a barrier after each, so the writes of the first
            // are visible to the second and to the march pass.
            GL.DispatchCompute(MipConstants[_mipIdx][2], MipConstants[_mipIdx][2], 1);
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderImageAccessBarrierBit);
            GL.DispatchCompute(MipConstants[_mipIdx][3], MipConstants[_mipIdx][3], 1);
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderImageAccessBarrierBit);
            _cloudmapMipProgram.Stop();
            if (_debug) GL.PopDebugGroup();
        }

        /// <summary>
        /// Unregisters and disposes the renderers, removes the watcher with the same delegate
        /// instance, and unsubscribes from every event hooked in LoadEffect and SubscribeToEnabled.
        /// </summary>
        protected override void DisposeManaged()
        {
            foreach (var renderer in _renderers)
            {
                _mod.CApi.Event.UnregisterRenderer(renderer, renderer.RenderStage);
                renderer.Dispose();
            }
            _mod.CApi.Settings.Int.RemoveWatcher("shadowMapQuality", _shadowQualityWatcher);
            _mod.Events.OnShaderProgramLoaded -= OnShaderProgramLoaded;
            _mod.Events.OnUpdatingFogAndLightProgramUniforms -= OnUpdatingFogAndLightProgramUniforms;
            _mod.Events.OnInitCloudmapTiles -= OnInitCloudmapTiles;
            _mod.ModSettings.OnShadowEffectsEnabledChanged -= OnEnabledChanged;
            _mod.ModSettings.OnCloudShadowsEnabledChanged -= OnEnabledChanged;
        }

        /// <summary>
        /// Frees the quad mesh and the map and mip compute programs.
        /// </summary>
        protected override void DisposeUnmanaged()
        {
            _mod.CApi.Render.DeleteMesh(_quad);
            _cloudShadowMapProgram?.Dispose();
            _cloudmapMipProgram?.Dispose();
        }

        /// <summary>
        /// A quality of 0 turns off vanilla shadows, and with them every cloud shadow pass.
        /// </summary>
        private void OnShadowQualityChanged(int value) => _shadowsSettingEnabled = value > 0;
    }
}

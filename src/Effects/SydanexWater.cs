/*
 * Adds water reflections to the game's frame by patching four of the game's shader programs and
 * running three passes of its own. LoadEffect subscribes to the program-load and uniform hooks,
 * registers four stage renderers, uploads a quad and a cube, and builds the framebuffers before
 * any shader is set up. Each frame, OnCameraSpaceDepth saves the opaque depth, OnSkybox fills a
 * cube map with sky, sun, moon and clouds, OnChunkLiquidExt routes the liquid shader's extra
 * output into the G-buffer, and OnWaterEffects runs normals, SSR and compose. These passes share
 * the G-buffer array, the scene colour and depth copies and the cube map, all sized by
 * SetupFramebuffers. Settings changes recompile the patched programs' defines through
 * OnDefinesChanged.
 */
using System;
using System.Collections.Generic;

using OpenTK.Graphics.OpenGL;

using RenriLia.RenriLia;
using RenriLia.Utils;
using RenriLia.Patches;
using RenriLia.Programs;

using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenriLia.Effects
{
    /// <summary>
    /// Water reflections. The patched liquid shader writes each water pixel's view vector and depth
    /// into layer 0 of a G-buffer array; the normals pass adds wave normals in layer 1, SSR the
    /// reflected screen position in layer 2, and compose blends the reflected scene and sky cube
    /// map onto the primary framebuffer's colour.
    /// </summary>
    internal class SydanexWater(RenriLiaModSystem mod) : EffectManager(mod)
    {
        /// <summary>
        /// Screen size when the framebuffers were last built; blits and the viewport restore use
        /// it, so it has to match the textures until SetupFramebuffers runs again.
        /// </summary>
        private Size2i _screenSize;
        /// <summary>
        /// Drawn by the three screen passes and, placed by CelestialMatrix, as the sun and moon; it
        /// stays null until LoadEffect runs, which DisposeUnmanaged checks.
        /// </summary>
        private MeshRef? _quad;
        /// <summary>
        /// Drawn by the night sky and cloud programs once per skybox face.
        /// </summary>
        private MeshRef? _cube;
        /// <summary>
        /// SetupShaders disposes and replaces all three on every call, so references to them must
        /// not be kept elsewhere.
        /// </summary>
        private WaterNormalsShaderProgram? _normalsProgram;
        private ScreenSpaceReflectionShaderProgram? _ssrProgram;
        private WaterComposeShaderProgram? _composeProgram;
        // The game's programs as OnShaderProgramLoaded hands them in; the skybox draws through them.
        private ShaderProgram? _liquidProgram, _cloudProgram, _nightskyProgram, _celestialProgram;
        /// <summary>
        /// Kept so DisposeManaged can unregister exactly the renderers LoadEffect registered.
        /// </summary>
        readonly List<SydanexRenderer> _renderers = [];
        /// <summary>
        /// Per-face view, projection and inverse matrices, shared by every skybox draw; the face
        /// index into them follows the cube map face order used in OnSkybox.
        /// </summary>
        readonly SkyboxMatrices _skyboxMatrices = new();

        /// <summary>
        /// Keys of the textures this effect creates; after GetTextureID each texture's id is read
        /// back from _newTextureNames by the same key.
        /// </summary>
        private const string GBufferHandle = "watergbuffer";
        private const string SceneColorHandle = "waterscenecolor";
        private const string SceneDepthHandle = "waterscenedepth";
        private const string SkyboxHandle = "waterskybox";
        /// <summary>
        /// Edge length in texels of each cube map face; the skybox framebuffer is sized by this,
        /// not by the screen.
        /// </summary>
        private const int SkyboxSize = 256;
        // The wave shader's waves repeat every 64 blocks, so the camera position wraps there
        // without a seam and stays precise as a float.
        private const int WavePeriod = 64;
        // Slots in _framebuffers.
        private const int NormalsFBO = 0, SSRFBO = 1, SceneFBO = 2, ComposeFBO = 3, SkyboxFBO = 4;

        protected override string EffectID => "WaterEffects";

        protected override void LoadEffect()
        {
            _mod.Mod.Logger.Notification("[SydanexWater] Initializing water effects.");
            // One slot per FBO constant above, indices 0 to 4.
            _framebuffers = new FrameBufferRef[5];
            // Subscribed before any shader reload below, so the game's programs rebuilt by that
            // reload reach the patch hook.
            _mod.Events.OnShaderProgramLoaded += OnShaderProgramLoaded;
            _mod.Events.OnUpdatingChunkLiquidProgramUniforms += OnUpdatingChunkLiquidProgramUniforms;
            _mod.Events.OnUpdatingCloudmapProgramUniforms += OnUpdatingCloudmapProgramUniforms;

            // Each renderer wraps one callback at the stage and name RenderParams gives it.
            _renderers.Add(new SydanexRenderer(RenderParams.CameraSpaceDepth, OnCameraSpaceDepth));
            _renderers.Add(new SydanexRenderer(RenderParams.Skybox, OnSkybox));
            _renderers.Add(new SydanexRenderer(RenderParams.ChunkLiquidExt, OnChunkLiquidExt));
            _renderers.Add(new SydanexRenderer(RenderParams.WaterEffects, OnWaterEffects));
            foreach (var renderer in _renderers)
                _mod.CApi.Event.RegisterRenderer(renderer, renderer.RenderStage, renderer.ProfilingName);
            // Uploaded once per load; DisposeUnmanaged deletes both.
            _quad = _mod.CApi.Render.UploadMesh(QuadMeshUtil.GetQuad());
            _cube = _mod.CApi.Render.UploadMesh(CubeMeshUtil.GetCube());

            // Built before the shaders, so every texture and framebuffer the passes bind exists
            // once they can run.
            SetupFramebuffers();
            // A running client rebuilds the shaders through the reload request, which also reloads
            // the game's programs so they come through OnShaderProgramLoaded and get patched.
            if (_mod.ClientStarted) _mod.RequestReload(EffectLoadFlags.ReloadShaders);
            else
            {
                SetupShaders();
                StartFirstFrameInitializer();
            }
        }

        protected override bool GetEnabled() => _mod.ModSettings.WaterEffectsEnabled;

        protected override void SubscribeToEnabled()
        {
            // The water toggle drives both the base enable state and the shader defines; the
            // skybox toggle changes only defines, since OnSkybox reads that setting itself every
            // frame.
            _mod.ModSettings.OnWaterEffectsEnabledChanged += OnEnabledChanged;
            _mod.ModSettings.OnWaterEffectsEnabledChanged += OnDefinesChanged;
            _mod.ModSettings.OnSkyboxReflectionsEnabledChanged += OnDefinesChanged;
        }

        public override bool SetupShaders()
        {
            // Each old program is disposed before its replacement loads; a compile or load failure
            // is logged and rethrown, so this method either returns true or throws.
            try
            {
                _normalsProgram?.Dispose();
                _normalsProgram = LoadProgram(new WaterNormalsShaderProgram(_mod), "waternormals");
                _ssrProgram?.Dispose();
                _ssrProgram = LoadProgram(new ScreenSpaceReflectionShaderProgram(_mod), "ssr");
                _composeProgram?.Dispose();
                _composeProgram = LoadProgram(new WaterComposeShaderProgram(_mod), "watercompose");
            } catch (Exception e) when (e is ShaderCompileException or ShaderLoadException)
            {
                _mod.Mod.Logger.Error(e);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Registers the program under its file name with the game's shader API, then initializes
        /// it, and hands back the same instance so the caller can assign it in one step.
        /// </summary>
        private T LoadProgram<T>(T program, string name) where T : UniformQueueShaderProgram
        {
            _mod.CApi.Shader.RegisterFileShaderProgram(name, program);
            program.Initialize();
            return program;
        }

        protected override void SetupFramebuffers()
        {
            // Rebuilds everything at the current screen size; the old framebuffers and textures go
            // first so a resize leaves nothing at the old size.
            DisposeOwnedFramebuffers();
            _screenSize = _mod.FetchScreenSize();
            int width = _screenSize.Width, height = _screenSize.Height;
            try
            {
                TryDeleteOwnedTexture(GBufferHandle);
                GL.BindTexture(TextureTarget.Texture2DArray, GetTextureID(GBufferHandle));
                // Immutable storage with one mip and three layers, so a new size needs a new
                // texture, which the delete above provides.
                GL.TexStorage3D(TextureTarget3d.Texture2DArray, 1, SizedInternalFormat.Rgba16f, width, height, 3);
                // Nearest filtering keeps per-pixel data from being mixed between neighbouring
                // texels.
                SetFilter(TextureTarget.Texture2DArray, TextureMinFilter.Nearest);
                // NewFramebuffer leaves the new FBO bound, so the layer attachment and the check
                // below act on it.
                _framebuffers[NormalsFBO] = NewFramebuffer(width, height);
                // Layer 1 only; layer 0 is attached to the game's transparent framebuffer each
                // frame in OnChunkLiquidExt.
                GL.FramebufferTextureLayer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, _newTextureNames[GBufferHandle], 0, 1);
                CheckFramebuffer();
                _framebuffers[SSRFBO] = NewFramebuffer(width, height);
                GL.FramebufferTextureLayer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, _newTextureNames[GBufferHandle], 0, 2);
                CheckFramebuffer();

                // Copies of the scene: the opaque depth, and the colour that compose reflects while
                // it draws onto the original.
                TryDeleteOwnedTexture(SceneColorHandle);
                GL.BindTexture(TextureTarget.Texture2D, GetTextureID(SceneColorHandle));
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f, width, height, 0, PixelFormat.Rgba, PixelType.HalfFloat, IntPtr.Zero);
                SetFilter(TextureTarget.Texture2D, TextureMinFilter.Linear);
                TryDeleteOwnedTexture(SceneDepthHandle);
                GL.BindTexture(TextureTarget.Texture2D, GetTextureID(SceneDepthHandle));
                // GL blits depth only between matching depth formats, so this format has to agree
                // with the primary framebuffer's depth for CopyPrimary to work.
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent24, width, height, 0, PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
                SetFilter(TextureTarget.Texture2D, TextureMinFilter.Nearest);
                // ColorTextureIds and DepthTextureId only record the ids; the GL calls that follow
                // make the actual attachments.
                _framebuffers[SceneFBO] = NewFramebuffer(width, height, _newTextureNames[SceneColorHandle]);
                _framebuffers[SceneFBO].DepthTextureId = _newTextureNames[SceneDepthHandle];
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _newTextureNames[SceneColorHandle], 0);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, _newTextureNames[SceneDepthHandle], 0);
                CheckFramebuffer();

                // Compose writes the primary colour alone, so the primary glow it reads is not also
                // a target.
                int primaryColor = _mod.CApi.Render.FrameBuffers[(int)EnumFrameBuffer.Primary].ColorTextureIds[0];
                _framebuffers[ComposeFBO] = NewFramebuffer(width, height, primaryColor);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, primaryColor, 0);
                CheckFramebuffer();

                // The skybox faces are attached one by one as they are drawn.
                TryDeleteOwnedTexture(SkyboxHandle);
                GL.BindTexture(TextureTarget.TextureCubeMap, GetTextureID(SkyboxHandle));
                // Six faces of 256 by 256 texels; OnSkybox draws five of them.
                GL.TexStorage2D(TextureTarget2d.TextureCubeMap, 1, SizedInternalFormat.Rgba16f, SkyboxSize, SkyboxSize);
                SetFilter(TextureTarget.TextureCubeMap, TextureMinFilter.Linear);
                // No face is attached yet, so no completeness check is made here.
                _framebuffers[SkyboxFBO] = NewFramebuffer(SkyboxSize, SkyboxSize, _newTextureNames[SkyboxHandle]);
                // Unbinds the last framebuffer made, so later drawing does not land in the skybox
                // FBO.
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            } catch (IncompleteFramebufferException e)
            {
                _mod.CApi.Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// The colour ids are only recorded on the returned ref; the FBO is left bound for the
        /// caller's attachments.
        /// </summary>
        private static FrameBufferRef NewFramebuffer(int width, int height, params int[] colorTextures)
        {
            var framebuffer = new FrameBufferRef { FboId = GL.GenFramebuffer(), Width = width, Height = height, ColorTextureIds = colorTextures };
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer.FboId);
            return framebuffer;
        }

        private static void CheckFramebuffer()
        {
            // Checks whatever framebuffer is bound, so each call must directly follow the
            // attachments of the one just created.
            var code = GL.Ext.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            if (code != FramebufferErrorCode.FramebufferComplete) throw new IncompleteFramebufferException($"[SydanexWater] Could not create water framebuffer: {code}");
        }

        private static void SetFilter(TextureTarget target, TextureMinFilter filter)
        {
            GL.TexParameter(target, TextureParameterName.TextureMinFilter, (int)filter);
            GL.TexParameter(target, TextureParameterName.TextureMagFilter, (int)filter);
        }

        private void OnShaderProgramLoaded(ShaderProgram program)
        {
            // Picks one of four patch sets by pass name; any other program returns unchanged
            // below.
            var patches = program.PassName switch
            {
                "chunkliquid" => WaterEffectsShaderPatches.s_chunkLiquidPatches,
                "cloudvolumetric" => WaterEffectsShaderPatches.s_cloudVolumetricPatches,
                "nightsky" => WaterEffectsShaderPatches.s_nightskyPatches,
                "celestialobject" => WaterEffectsShaderPatches.s_celestialObjectPatches,
                _ => null
            };
            if (patches == null) return;
            try
            {
                ShaderPatcher.PatchShaderProgram(program, patches, WaterEffectsShaderPatches.s_patchWatermark);
            } catch (InvalidPatchException e)
            {
                _mod.Mod.Logger.Error(e);
                throw;
            }
            // The default arm can only be celestialobject, since every other name already returned
            // at the null check.
            switch (program.PassName)
            {
                case "chunkliquid": _liquidProgram = program; break;
                case "cloudvolumetric": _cloudProgram = program; break;
                case "nightsky": _nightskyProgram = program; break;
                default: _celestialProgram = program; break;
            }
            // The game compiles the program after this hook, so the define only has to be in place.
            UpdateDefine(program, false);
        }

        private void UpdateDefine(ShaderProgram? program, bool compile)
        {
            if (program == null) return;
            // The liquid program gets the WATER switch from the water toggle, the sky programs get
            // SKYBOX only when both toggles are on; with water on and skybox off, WATER is on and
            // SKYBOX off.
            if (program == _liquidProgram) UpdateProgramEnabledPrefix(program, "WATER", _mod.ModSettings.WaterEffectsEnabled, compile);
            else UpdateProgramEnabledPrefix(program, "SKYBOX", _mod.ModSettings.WaterEffectsEnabled && _mod.ModSettings.SkyboxReflectionsEnabled, compile);
        }

        private void OnDefinesChanged(bool e)
        {
            // The new value is ignored and the settings are read instead; each kept program is
            // recompiled, and any not loaded yet is null and skipped.
            foreach (var program in new[] { _liquidProgram, _cloudProgram, _nightskyProgram, _celestialProgram })
                UpdateDefine(program, true);
        }

        private void OnUpdatingChunkLiquidProgramUniforms()
        {
            // The hook fires for whichever program is current, so every program but the patched
            // liquid one is left alone.
            var program = ShaderProgramBase.CurrentShaderProgram;
            if (program != _liquidProgram) return;
            // Liquid vertices are placed relative to the player; in third person the camera sits
            // behind it along the view direction, as in RenderHorizonEffect.
            var camera = _mod.Client.MainCamera;
            // Example: third person, camera 3 blocks back, looking along +X gives forwardVec
            // (1,0,0) times -3, an offset of (-3,0,0).
            var cameraOffset = _mod.Client.Player.CameraMode == EnumCameraMode.FirstPerson ? new Vec3d(0, 0, 0) : camera.forwardVec * -camera.Tppcameradistance;
            program.Uniform("cameraToPlayerPos", cameraOffset.ToVec3f());
        }

        private void OnUpdatingCloudmapProgramUniforms()
        {
            var program = ShaderProgramBase.CurrentShaderProgram;
            if (program != _cloudProgram) return;
            program.Uniform("cameraUnderwater", _mod.CApi.Render.ShaderUniforms.CameraUnderwater);
            // The skybox pass turns it on for its own draws only.
            program.Uniform("drawToSkyBox", 0);
        }

        /// <summary>
        /// Keeps the opaque scene's depth: SSR marches against it and compose finds the water that
        /// terrain hides.
        /// </summary>
        internal void OnCameraSpaceDepth()
        {
            if (!_enabled) return;
            var prevFbo = FetchCurrentFBO("CameraSpaceDepth");
            // Only depth is copied here; the colour copy waits for OnWaterEffects so it includes
            // the transparent passes.
            CopyPrimary(ClearBufferMask.DepthBufferBit);
            // Binding to the combined target resets both the read and draw bindings that
            // CopyPrimary changed.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
        }

        private void CopyPrimary(ClearBufferMask mask)
        {
            // Copies the whole screen one to one; GL requires nearest filtering for depth blits,
            // and the copy is exact only while _screenSize matches the primary framebuffer.
            GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _mod.CApi.Render.FrameBuffers[(int)EnumFrameBuffer.Primary].FboId);
            GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _framebuffers[SceneFBO].FboId);
            GL.BlitFramebuffer(0, 0, _screenSize.Width, _screenSize.Height, 0, 0, _screenSize.Width, _screenSize.Height, mask, BlitFramebufferFilter.Nearest);
        }

        /// <summary>
        /// Before the game's liquids: their patched shader writes csDataF to location 3, so layer 0
        /// of the G-buffer becomes colour attachment 3 of the transparent framebuffer, cleared.
        /// </summary>
        internal void OnChunkLiquidExt()
        {
            if (!_enabled) return;
            var prevFbo = FetchCurrentFBO("ChunkLiquidExt");
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _mod.CApi.Render.FrameBuffers[(int)EnumFrameBuffer.Transparent].FboId);
            GL.FramebufferTextureLayer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment3, _newTextureNames[GBufferHandle], 0, 0);
            // Draw buffers are per framebuffer, so this leaves attachments 0 to 2 as the game's
            // outputs and adds 3 on the transparent framebuffer.
            GL.DrawBuffers(4, [DrawBuffersEnum.ColorAttachment0, DrawBuffersEnum.ColorAttachment1, DrawBuffersEnum.ColorAttachment2, DrawBuffersEnum.ColorAttachment3]);
            // Clears layer 0 alone to zero every frame, so pixels without water read back as
            // empty.
            GL.ClearBuffer(ClearBuffer.Color, 3, [0f, 0f, 0f, 0f]);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
        }

        /// <summary>
        /// Renders night sky, sun, moon and clouds into the cube map that compose reflects, one
        /// face at a time; the face straight down is never reflected and never drawn.
        /// </summary>
        internal void OnSkybox()
        {
            // Also returns while any of the three sky programs has not been patched yet.
            if (!_enabled || !_mod.ModSettings.SkyboxReflectionsEnabled || _nightskyProgram == null || _celestialProgram == null || _cloudProgram == null) return;
            var prevFbo = FetchCurrentFBO("Skybox");
            var blendState = FetchCurrentBlendState("Skybox");
            var render = _mod.CApi.Render;
            var sunDirection = render.ShaderUniforms.SunPosition3D;
            // Two model matrices: one along the sun's direction and one along its opposite for the
            // moon.
            float[][] celestialMatrices = [CelestialMatrix(sunDirection), CelestialMatrix(-1 * sunDirection)];

            render.FrameBuffer = _framebuffers[SkyboxFBO];
            // Each layer is blended over the ones before: stars, then sun and moon, then clouds.
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            for (int face = 0; face < 6; face++)
            {
                // Five of the six faces are drawn; the downward face keeps whatever it last held.
                if (face == (int)SkyboxMatrices.CubeSides.NegY) continue;
                // PositiveX plus face steps through GL's order +X, -X, +Y, -Y, +Z, -Z, so the face
                // index into SkyboxMatrices has to use that same order.
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.TextureCubeMapPositiveX + face, _newTextureNames[SkyboxHandle], 0);
                GL.Clear(ClearBufferMask.ColorBufferBit);

                _nightskyProgram.Use();
                // Switches the patched night sky shader to skybox output; it is set back to 0
                // after the loop.
                _nightskyProgram.Uniform("outputToSkybox", 1);
                _nightskyProgram.UniformMatrix("projectionMatrix", _skyboxMatrices.CubePerspectiveMtx);
                _nightskyProgram.UniformMatrix("modelViewMatrix", _skyboxMatrices.ModelView[face]);
                render.RenderMesh(_cube);
                _nightskyProgram.Stop();

                // The face's whole transform goes into skyboxMatrix, so the game's projection and
                // view are set to identity; it sets its own again before it draws.
                _celestialProgram.Use();
                _celestialProgram.Uniform("outputToSkybox", 1);
                _celestialProgram.UniformMatrix("projectionMatrix", _skyboxMatrices.Identity);
                _celestialProgram.UniformMatrix("viewMatrix", _skyboxMatrices.Identity);
                _celestialProgram.UniformMatrix("skyboxMatrix", _skyboxMatrices.MVP[face]);
                // The same quad is drawn once per model matrix, first the sun, then the moon.
                foreach (var modelMatrix in celestialMatrices)
                {
                    _celestialProgram.UniformMatrix("modelMatrix", modelMatrix);
                    render.RenderMesh(_quad);
                }
                _celestialProgram.Stop();

                _cloudProgram.Use();
                _cloudProgram.Uniform("drawToSkyBox", 1);
                _cloudProgram.UniformMatrix("mvpMatrix", _skyboxMatrices.MVP[face]);
                _cloudProgram.UniformMatrix("invMvpMatrix", _skyboxMatrices.InvMVP[face]);
                render.RenderMesh(_cube);
                _cloudProgram.Stop();
            }
            // Back to the game's own output; the cloud program is reset by its uniforms hook.
            _nightskyProgram.Use();
            _nightskyProgram.Uniform("outputToSkybox", 0);
            _nightskyProgram.Stop();
            _celestialProgram.Use();
            _celestialProgram.Uniform("outputToSkybox", 0);
            // The celestial skyboxMatrix goes back to identity as well, so the game's own sun and
            // moon draws are not left transformed by the last face.
            _celestialProgram.UniformMatrix("skyboxMatrix", _skyboxMatrices.Identity);
            _celestialProgram.Stop();
            RestoreState(prevFbo, blendState);
        }

        /// <summary>
        /// A 10 block wide quad 100 blocks out along the direction, facing the camera.
        /// </summary>
        private static float[] CelestialMatrix(Vec3f direction)
        {
            // LookAt turns the direction into -Z; its inverse turns the quad, pushed out along -Z,
            // onto the direction. Up is +Z, across the sun's east-west path.
            var view = Mat4f.LookAt(Mat4f.Create(), [0, 0, 0], [direction.X, direction.Y, direction.Z], [0, 0, 1]);
            var placement = Mat4f.Create();
            // Column-major: indices 0 and 5 scale x and y by 10, index 14 moves the quad 100 along
            // -Z.
            placement[0] = placement[5] = 10;
            placement[14] = -100;
            // The product is written into placement itself and returned.
            return Mat4f.Mul(placement, Mat4f.Invert(view, view), placement);
        }

        /// <summary>
        /// After the transparent passes: normals, SSR when enabled, then compose onto the primary
        /// colour.
        /// </summary>
        internal void OnWaterEffects()
        {
            if (!_enabled) return;
            var prevFbo = FetchCurrentFBO("WaterEffects");
            var blendState = FetchCurrentBlendState("WaterEffects");
            var render = _mod.CApi.Render;
            var primary = render.FrameBuffers[(int)EnumFrameBuffer.Primary];
            // Queued before any pass draws, so this frame's values are in place when each program
            // is used.
            UpdateProgramProperties();

            // Taken after the transparent passes, so compose reflects the finished scene while
            // drawing over the primary colour.
            CopyPrimary(ClearBufferMask.ColorBufferBit);
            // Texture units as the programs' SetDefaults give them to the samplers.
            BindTexture(0, TextureTarget.Texture2DArray, _newTextureNames[GBufferHandle]);
            BindTexture(1, TextureTarget.Texture2D, _newTextureNames[SceneDepthHandle]);
            BindTexture(2, TextureTarget.Texture2D, _newTextureNames[SceneColorHandle]);
            BindTexture(3, TextureTarget.Texture2D, primary.ColorTextureIds[1]);
            BindTexture(4, TextureTarget.TextureCubeMap, _newTextureNames[SkyboxHandle]);
            // The far shadow map's depth, which compose reaches through CStoShadowMatrix.
            BindTexture(5, TextureTarget.Texture2D, render.FrameBuffers[(int)EnumFrameBuffer.ShadowmapFar].DepthTextureId);
            // Normals and SSR overwrite their layers outright, so blending stays off until
            // compose.
            GL.Disable(EnableCap.Blend);

            render.FrameBuffer = _framebuffers[NormalsFBO];
            _normalsProgram!.Use();
            render.RenderMesh(_quad);
            _normalsProgram.Stop();

            render.FrameBuffer = _framebuffers[SSRFBO];
            // When SSR is off the layer is cleared, so hit positions from an earlier frame are not
            // reused.
            if (_mod.ModSettings.SSREnabled)
            {
                _ssrProgram!.Use();
                render.RenderMesh(_quad);
                _ssrProgram.Stop();
            }
            // Without hits compose reflects the sky alone.
            else GL.Clear(ClearBufferMask.ColorBufferBit);

            render.FrameBuffer = _framebuffers[ComposeFBO];
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            _composeProgram!.Use();
            render.RenderMesh(_quad);
            _composeProgram.Stop();
            // Units up to 5 were selected above; the active unit goes back to 0.
            GL.ActiveTexture(TextureUnit.Texture0);
            RestoreState(prevFbo, blendState);
        }

        private static void BindTexture(int unit, TextureTarget target, int texture)
        {
            GL.ActiveTexture(TextureUnit.Texture0 + unit);
            GL.BindTexture(target, texture);
        }

        private void RestoreState(int fbo, int[] blendState)
        {
            // blendState holds the enabled flag, source factor and destination factor at indices 0
            // to 2.
            if (blendState[0] == 0) GL.Disable(EnableCap.Blend); else GL.Enable(EnableCap.Blend);
            GL.BlendFunc((BlendingFactor)blendState[1], (BlendingFactor)blendState[2]);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            // The viewport is set back to the full screen after every pass, including the 256
            // texel skybox.
            GL.Viewport(0, 0, _screenSize.Width, _screenSize.Height);
        }

        /// <summary>
        /// Feeds the passes from this frame's render state; the programs queue only what changed.
        /// </summary>
        private void UpdateProgramProperties()
        {
            var render = _mod.CApi.Render;
            var uniforms = render.ShaderUniforms;
            var camera = _mod.Client.MainCamera;
            var cameraPos = _mod.Client.EntityPlayer.CameraPos;
            float[] modelView = render.CameraMatrixOriginf;
            float[] invModelView = Mat4f.Invert(Mat4f.Create(), modelView);
            var invTransModelView = new float[16];
            // Transposes the inverse: element i takes index (i % 4) * 4 + i / 4, so i = 1 reads 4
            // and i = 4 reads 1; the inverse transpose carries normals into view space.
            for (int i = 0; i < 16; i++) invTransModelView[i] = invModelView[i % 4 * 4 + i / 4];

            _normalsProgram!.FieldOfView = camera.Fov;
            _normalsProgram.Time = uniforms.TimeCounter;
            _normalsProgram.SunPosition = uniforms.SunPosition3D;
            _normalsProgram.Rainfall = uniforms.Rainfall;
            _normalsProgram.CameraUnderwater = uniforms.CameraUnderwater;
            // Example: camera x of 130.5 gives 130.5 % 64 = 2.5; C# % keeps the sign, so x of -10
            // gives -10.
            _normalsProgram.WSWaveRegion = new Vec2f((float)(cameraPos.X % WavePeriod), (float)(cameraPos.Z % WavePeriod));
            _normalsProgram.ModelViewMatrix = modelView;
            _normalsProgram.invMVMatrix = invModelView;
            _normalsProgram.invTransMVMatrix = invTransModelView;

            _ssrProgram!.FieldOfView = camera.Fov;
            _ssrProgram.ProjectionMatrix = render.CurrentProjectionMatrix;
            // Pitch in radians from the view direction's height; a forward Y of 0.5 gives
            // asin(0.5), about 0.52, or 30 degrees.
            _ssrProgram.CameraPitch = (float)Math.Asin(camera.forwardVec.Y);

            // Compose works in camera space, so its MVP is the projection alone.
            _composeProgram!.FieldOfView = camera.Fov;
            _composeProgram.MVPMatrix = render.CurrentProjectionMatrix;
            _composeProgram.InvModelViewMatrix = invModelView;
            // Chains camera space to world space, then world to the far shadow map, so compose can
            // look up camera-space points in that map.
            _composeProgram.CStoShadowMatrix = Mat4f.Mul(Mat4f.Create(), uniforms.ToShadowMapSpaceMatrixFar, invModelView);
            _composeProgram.SunPosition = uniforms.SunPosition3D;
            _composeProgram.SunColor = uniforms.SunColor;
            _composeProgram.Daylight = uniforms.DayLight;
            _composeProgram.WaterMurkinessColor = uniforms.WaterMurkColor;
            _composeProgram.CameraUnderwater = uniforms.CameraUnderwater;
        }

        protected override void DisposeManaged()
        {
            // Removes exactly the renderers and handlers that LoadEffect and SubscribeToEnabled
            // added.
            foreach (var renderer in _renderers)
            {
                _mod.CApi.Event.UnregisterRenderer(renderer, renderer.RenderStage);
                renderer.Dispose();
            }
            _mod.Events.OnShaderProgramLoaded -= OnShaderProgramLoaded;
            _mod.Events.OnUpdatingChunkLiquidProgramUniforms -= OnUpdatingChunkLiquidProgramUniforms;
            _mod.Events.OnUpdatingCloudmapProgramUniforms -= OnUpdatingCloudmapProgramUniforms;
            _mod.ModSettings.OnWaterEffectsEnabledChanged -= OnEnabledChanged;
            _mod.ModSettings.OnWaterEffectsEnabledChanged -= OnDefinesChanged;
            _mod.ModSettings.OnSkyboxReflectionsEnabledChanged -= OnDefinesChanged;
        }

        protected override void DisposeUnmanaged()
        {
            // Nothing was loaded while the setting stayed off.
            if (_quad == null) return;
            _mod.CApi.Render.DeleteMesh(_quad);
            _mod.CApi.Render.DeleteMesh(_cube);
            // Each program is disposed only when SetupShaders has created it, hence the null
            // checks.
            _normalsProgram?.Dispose();
            _ssrProgram?.Dispose();
            _composeProgram?.Dispose();
        }
    }
}

/*
 * Draws a distant horizon of terrain in two registered render passes that share three GPU buffers.
 * The command pass uploads camera frustum planes and positions to a compute program. It binds an
 * atomic counter, a per-chunk data buffer and a command buffer, then has the memory manager
 * dispatch processing for the feedback region. The draw pass issues an indirect count draw of
 * points into its own framebuffer, resets the counter, and restores the previous framebuffer. That
 * framebuffer writes into the primary color texture but has its own depth texture. Both passes do
 * nothing while the effect is off or terrain shadows are on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RenriLia.RenriLia;
using RenriLia.Programs;
using RenriLia.Utils;
using RenriLia.VoxelSpriteRenderer;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
namespace RenriLia.Effects
{
    /// <summary>
    /// The feedback region's RegistryIndex selects the bit the compute program is given, and its
    /// fence is deleted on dispose.
    /// </summary>
    internal class RenderHorizonEffect(RenriLiaModSystem mod, FeedbackRegion processorFeedbackRegion) : EffectManager(mod) {
        #region Fields
        /// <summary>
        /// Refreshed in SetupFramebuffers; sizes the horizon depth texture and the debug texture.
        /// </summary>
        Size2i _screenSize;
        MeshRef _quad;
        readonly List<SydanexRenderer> _renderers = [];
        ChunkCommandProcessorProgram _chunkCommandProcessorProgram; // Compute program for culling unseen chunks
        RenderHorizonDrawProgram _horizonProgram;
        /// <summary>
        /// Key in _newTextureNames for the owned depth texture of the horizon framebuffer.
        /// </summary>
        const string HorizonDepthHandle = "horizondepth";
        /// <summary>
        /// Both passes bind these at the same points: counter at atomic binding 0, chunk data at
        /// storage binding 3, commands at storage binding 4.
        /// </summary>
        int _horizonCommandBuffer, _horizonChunkUniformSSBO, _horizonAtomicCountBuffer;
        // Initialized before the base constructor runs LoadEffect, which reads it.
        readonly FeedbackRegion _processorFeedbackRegion = processorFeedbackRegion;
        #endregion
        protected override string EffectID => "RenderHorizon";
        protected override void LoadEffect() {
            _mod.Mod.Logger.Notification("[SydanexsShadow] Initializing RenderHorizon.");
            // One slot per EnumShadowEffectsFBO name; this effect fills only the RenderHorizon
            // slot.
            _framebuffers = new FrameBufferRef[Enum.GetNames(typeof(EnumShadowEffectsFBO)).Length];
            _renderers.Add(new(RenderParams.ChunkCommandProcessor, CreateHorizonDrawCommandBuffer));
            _renderers.Add(new(RenderParams.HorizonDraw, DrawHorizonDrawCommandBuffer));
            foreach (var renderer in _renderers) {
                _mod.CApi.Event.RegisterRenderer(renderer, renderer.RenderStage, renderer.ProfilingName);
            }
            _quad = _mod.CApi.Render.UploadMesh(QuadMeshUtil.GetQuad());

            // Buffers and programs are created first. StartFirstFrameInitializer then keeps the
            // effect off until the framebuffer is built in OnFirstFrameRendered.
            SetupFramebuffers();
            SetupShaders();
            StartFirstFrameInitializer();
        }
        protected override bool GetEnabled() => _mod.ModSettings.RenderHorizonEnabled;
        protected override void SubscribeToEnabled() {
            _mod.ModSettings.OnRenderHorizonEnabledChanged += OnEnabledChanged;
        }

        public override bool SetupShaders() {
            try {
                // Each reload disposes the previous program before creating a replacement.
                _horizonProgram?.Dispose();
                _horizonProgram = new RenderHorizonDrawProgram(_mod);
                _mod.CApi.Shader.RegisterFileShaderProgram("renderhorizon", _horizonProgram);
                _horizonProgram.Initialize();

                _chunkCommandProcessorProgram?.Dispose();
                _chunkCommandProcessorProgram = new(_mod);
                ShaderProgramCompute.LoadComputeShader(
                    "renderhorizon", _chunkCommandProcessorProgram);
                _chunkCommandProcessorProgram.Profile = ChunkCommandProcessorProgram.Profiles[1];
                // A RegistryIndex of 2 gives 1 << 2 = 4. The cast to byte keeps only bits 0 to 7,
                // so an index of 8 or more yields 0.
                _chunkCommandProcessorProgram.EffectRegistryBit = (byte)(1 << _processorFeedbackRegion.RegistryIndex);
                _chunkCommandProcessorProgram.Initialize();
            } catch (Exception e) when (e is ShaderCompileException || e is ShaderLoadException) {
                _mod.Mod.Logger.Error(e);
                throw;
            }
            return true;
        }
        #region Debug
        /// <summary>
        /// Replaces any earlier debug texture with a screen-sized RGBA16F image, bound write-only
        /// to image unit 5.
        /// </summary>
        void SetupDebug() {
            TryDeleteOwnedTexture("debug");
            GetTextureID("debug");
            GL.BindTexture(TextureTarget.Texture2D, _newTextureNames["debug"]);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f, _screenSize.Width, _screenSize.Height, 0, PixelFormat.Rgba, PixelType.HalfFloat, 0);
            GL.BindImageTexture(5, _newTextureNames["debug"], 0, false, 0, TextureAccess.WriteOnly, SizedInternalFormat.Rgba16f);
        }
        public bool DebugDo(KeyCombination keyCombo) {
            return true;
        }
        #endregion

        /// <summary>
        /// Builds the three GPU buffers again on every rebuild. Commands and chunk data each hold
        /// 20000 entries, the most that one draw call can read; the count buffer is a single 32-bit
        /// counter. The buffers of the previous build are freed first.
        /// </summary>
        protected override void SetupFramebuffers() {
            try {
                DisposeOwnedFramebuffers();
                _screenSize = RenriLiaModSystem.Instance.FetchScreenSize();
                // Deleting the previous names first lets repeated rebuilds reuse the fields. On
                // the first call they are 0, a name GL ignores on delete.
                GL.DeleteBuffers(3, [_horizonCommandBuffer, _horizonChunkUniformSSBO, _horizonAtomicCountBuffer]);
                int[] buffers = new int[3];
                GL.CreateBuffers(3, buffers);
                _horizonCommandBuffer = buffers[0];
                // Immutable storage with no flags and no initial data, so the contents can only be
                // changed by GL commands, not mapped from the CPU.
                GL.NamedBufferStorage(_horizonCommandBuffer, 20000 * Marshal.SizeOf<DAICommand>(), 0, BufferStorageFlags.None);
                _horizonChunkUniformSSBO = buffers[1];
                GL.NamedBufferStorage(_horizonChunkUniformSSBO, 20000 * Marshal.SizeOf<ChunkUniformData>(), 0, BufferStorageFlags.None);
                _horizonAtomicCountBuffer = buffers[2];
                // Four bytes: one 32-bit unsigned counter, read at offset 0 as the draw count.
                GL.NamedBufferStorage(_horizonAtomicCountBuffer, 4, 0, BufferStorageFlags.None);
            } catch (IncompleteFramebufferException e) {
                _mod.CApi.Logger.Error(e);
                throw;
            }
        }
        void SetupHorizonFrameBuffer() {
            // Uses the primary framebuffer's first color texture as this framebuffer's color
            // attachment, so horizon fragments land directly in the primary image.
            _textureNames["outColor"] = _mod.CApi.Render.FrameBuffers[(int)EnumFrameBuffer.Primary].ColorTextureIds[0];
            TryDeleteOwnedTexture(HorizonDepthHandle);
            GetTextureID(HorizonDepthHandle);
            var horizonRef = new FrameBufferRef() {
                FboId = GL.GenFramebuffer(),
                Width = _screenSize.Width,
                Height = _screenSize.Height,
                ColorTextureIds = [_textureNames["outColor"]],
                DepthTextureId = _newTextureNames[HorizonDepthHandle]
            };
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, horizonRef.FboId);

            GL.BindTexture(TextureTarget.Texture2D, _newTextureNames[HorizonDepthHandle]);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent24, _screenSize.Width, _screenSize.Height, 0, PixelFormat.DepthComponent, PixelType.Float, 0);
            // Compare mode is set so that sampling this depth texture through a shadow sampler
            // returns comparison results.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureCompareMode, (int)TextureCompareMode.CompareRefToTexture);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureCompareFunc, (int)DepthFunction.Lequal);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, _newTextureNames[HorizonDepthHandle], 0);
            GL.FramebufferTexture2D(FramebufferTarget.DrawFramebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _textureNames["outColor"], 0);
            GL.DrawBuffers(1, [DrawBuffersEnum.ColorAttachment0]);
            var framebufferStatus = GL.Ext.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            // An incomplete framebuffer throws, leaving the RenderHorizon slot empty.
            if (framebufferStatus != FramebufferErrorCode.FramebufferComplete) {
                throw new Exception("[SydanexShadow] Could not create horizon framebuffer: " + framebufferStatus);
            }
            _framebuffers[(int)EnumShadowEffectsFBO.RenderHorizon] = horizonRef;
        }
        #region Render Code
        /// <summary>
        /// Order matters: the framebuffer and debug image must exist before SetEnabled can turn on
        /// the passes that use them.
        /// </summary>
        internal override void OnFirstFrameRendered() {
            SetupHorizonFrameBuffer();
            SetupDebug();
            SetEnabled();
        }

        internal void CreateHorizonDrawCommandBuffer() {
            // Drawing the horizon is skipped entirely while terrain shadows are enabled.
            if (!(_enabled && _mod.ModSettings.RenderHorizonEnabled) || _mod.ModSettings.TerrainShadowsEnabled)
                return;
            if (_debug) GL.PushDebugGroup(DebugSourceExternal.DebugSourceThirdParty, 0, -1, "Sydanex: Horizon Commands");
            // Set camera X and Z to origin
            Vec3d cameraOrigin = new(0, _mod.Client.EntityPlayer.LocalEyePos.Y, 0);
            // Outside first person, the origin moves back along the view direction by the
            // third-person distance. For example, forward (0,0,1) at distance 4 adds (0,0,-4).
            if (_mod.Client.Player.CameraMode != EnumCameraMode.FirstPerson) {
                cameraOrigin += (_mod.Client.MainCamera.forwardVec*_mod.Client.MainCamera.Tppcameradistance).Mul(-1);
            }
            _horizonProgram.CameraToOrigin = cameraOrigin;

            Matrixf mvpMatrix = new();
            // Projection times the camera-at-origin view matrix. The same matrix gives the culling
            // planes and the draw transform, so both passes agree on what is visible.
            mvpMatrix.Set(_mod.CApi.Render.CurrentProjectionMatrix).Mul(_mod.CApi.Render.CameraMatrixOriginf);
            CSMath.ExtractFrustumPlanes(mvpMatrix.Values, normalize: true, out float[] frustumPlanes);
            _chunkCommandProcessorProgram.MainCameraFrustumPlanes = frustumPlanes;
            _chunkCommandProcessorProgram.PlayerWorldPos = _mod.Client.EntityPlayer.CameraPos;
            _chunkCommandProcessorProgram.CameraWorldPos = _mod.Client.EntityPlayer.CameraPos;

            _horizonProgram.MVPMatrix = mvpMatrix;
            _horizonProgram.UniformsReady = true;

            _horizonProgram.RayOrigin = cameraOrigin.ToVec3f();


            _chunkCommandProcessorProgram.Use();
            // Feedback is turned off while the region still has a pending result.
            _chunkCommandProcessorProgram.FeedbackEnabled = !_processorFeedbackRegion.Pending;
            GL.BindBufferBase(BufferRangeTarget.AtomicCounterBuffer, 0, _horizonAtomicCountBuffer);
            GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 3, _horizonChunkUniformSSBO);
            GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 4, _horizonCommandBuffer);

            _mod.MemoryManager.DispatchProcessing(_processorFeedbackRegion);

            _chunkCommandProcessorProgram.Stop();
            if (_debug) GL.PopDebugGroup();
        }

        internal void DrawHorizonDrawCommandBuffer() {
            if (!(_enabled && _mod.ModSettings.RenderHorizonEnabled) || _mod.ModSettings.TerrainShadowsEnabled)
                return;
            if (_debug) GL.PushDebugGroup(DebugSourceExternal.DebugSourceThirdParty, 0, -1, "Sydanex: Horizon MultiDraw");
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Lequal);
            // Saved so the framebuffer that was bound before this pass is restored at the end.
            var incomingFBO = FetchCurrentFBO("DrawHorizon");
            _mod.CApi.Render.FrameBuffer = _framebuffers[(int)EnumShadowEffectsFBO.RenderHorizon];
            // Only depth is cleared; the color attachment is the primary image and keeps the scene
            // already drawn.
            GL.Clear(ClearBufferMask.DepthBufferBit);
            GL.Enable(EnableCap.ProgramPointSize);

            _horizonProgram.Use();

            _mod.MemoryManager.BindBrickPoolVoxelArray();
            // The parameter buffer supplies the command count written by the compute pass, read
            // from offset 0. The draw is capped at 20000 commands with a stride of one DAICommand.
            GL.BindBuffer(BufferTarget.ParameterBuffer, _horizonAtomicCountBuffer);
            GL.BindBuffer(BufferTarget.DrawIndirectBuffer, _horizonCommandBuffer);
            GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 3, _horizonChunkUniformSSBO);
            GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 4, _horizonCommandBuffer);
            GL.MultiDrawArraysIndirectCount(PrimitiveType.Points, 0, 0, 20000, Marshal.SizeOf<DAICommand>());
            _horizonProgram.Stop();
            // Zeroes the counter after drawing so the next command pass starts counting from 0.
            GL.ClearNamedBufferData(_horizonAtomicCountBuffer, PixelInternalFormat.R32ui, PixelFormat.RedInteger, PixelType.UnsignedInt, 0);
            if (_debug) GL.PopDebugGroup();
            GL.Disable(EnableCap.DepthTest);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, incomingFBO);
        }
        #endregion
        protected override void DisposeManaged() {
            foreach (var renderer in _renderers) {
                _mod.CApi.Event.UnregisterRenderer(renderer, renderer.RenderStage);
                renderer.Dispose();
            }
            _mod.ModSettings.OnRenderHorizonEnabledChanged -= OnEnabledChanged;
        }
        protected override void DisposeUnmanaged() {
            _mod.CApi.Render.DeleteMesh(_quad);
            GL.DeleteBuffers(3, [_horizonCommandBuffer, _horizonChunkUniformSSBO, _horizonAtomicCountBuffer]);
            // The fence is deleted only when it currently names a live sync object.
            if (_processorFeedbackRegion is not null &&  GL.IsSync(_processorFeedbackRegion.Fence))
                GL.DeleteSync(_processorFeedbackRegion.Fence);
            _chunkCommandProcessorProgram?.Dispose();
            _horizonProgram?.Dispose();
        }
    }
}

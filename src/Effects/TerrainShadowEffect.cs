/*
 * Builds sun-cast terrain shadows in two depth-array shadowmaps: a 2048-square near map and a
 * 1024-square far map, each with two layers. Each frame, one registered renderer fills the cascade
 * matrix UBO and dispatches a compute pass. That pass writes near and far indirect draw commands,
 * plus their counts, into GPU buffers. A second renderer replays those commands as point draws
 * into the two framebuffers, then zeroes the counts. Matching game shader programs are patched as
 * they load, and fog and light uniform updates hand them the shadow textures on units 11 and 12
 * plus the cascade data.
 */
using RenriLia.Utils;
using RenriLia.Programs;
using RenriLia.VoxelSpriteRenderer;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using OpenTK.Graphics.OpenGL;
using static OpenTK.Graphics.OpenGL.GL;
using System.Runtime.InteropServices;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using RenriLia.Patches;
using RenriLia.RenriLia;

namespace RenriLia.Effects
{
    /// <summary>
    /// The feedback region passed in is shared with the memory manager's processing dispatch. It
    /// supplies the registry bit given to the compute program and the fence deleted on dispose.
    /// </summary>
    internal class TerrainShadowEffect(RenriLia.RenriLiaModSystem mod, FeedbackRegion processorFeedbackRegion) : EffectManager(mod)
    {
        private Size2i _screenSize;
        private MeshRef _quad;

        // Renderers
        private readonly List<SydanexRenderer> _renderers = new();

        // Processor
        private ChunkCommandProcessorProgram _chunkCommandProcessorProgram;

        // Shadowmap
        private ShadowmapProgram _shadowmapProgram;
        private const string ShadowNearDepthHandle = "shadowneardepth";
        private const string ShadowFarDepthHandle = "shadowfardepth";

        /// <summary>
        /// Indirect draw command arrays written by the compute pass, one per shadowmap. Each also
        /// serves as the shader storage block at binding 4 during its own draw.
        /// </summary>
        private int _shadowmapNearCommandBuffer;
        private int _shadowmapFarCommandBuffer;
        /// <summary>
        /// Per-chunk data indexed by chunk pool slot, bound at storage binding 3 in both the
        /// compute pass and the draw.
        /// </summary>
        private int _shadowmapChunkUniformSSBO;
        /// <summary>
        /// Two uints: the near command count at byte 0 and the far count at byte 4. They are
        /// written through atomic counter binding 0 and read back as draw counts.
        /// </summary>
        private int _shadowmapAtomicCountBuffer;
        /// <summary>
        /// X is the edge length of the near map and Y that of the far one; both maps are square, so
        /// 2048x2048 and 1024x1024.
        /// </summary>
        private readonly Vec2i _terrainShadowMapSizes = new Vec2i(2048,1024);
        /// <summary>
        /// Holds one 16-float matrix per cascade, shared by the shadowmap program and every patched
        /// game program.
        /// </summary>
        private NamedUBO _shadowmapMatrixUBO;
        // Initialized before the base constructor runs LoadEffect, which reads both fields.
        private readonly FeedbackRegion _processorFeedbackRegion = processorFeedbackRegion;

        protected override string EffectID => "TerrainShadow";
        protected override void LoadEffect()
        {
            _mod.Mod.Logger.Notification("[TerrainShadows] Initializing terrain shadow effects.");

            // Sized to the number of enum names, so each EnumShadowEffectsFBO value cast to int
            // must stay below that count to index a slot.
            _framebuffers = new FrameBufferRef[Enum.GetNames(typeof(EnumShadowEffectsFBO)).Length];

            _mod.Events.OnShaderProgramLoaded += OnShaderProgramLoaded;
            _mod.Events.OnUpdatingFogAndLightProgramUniforms += OnUpdatingFogAndLightProgramUniforms;

            _mod.ModSettings.OnExtendShadowmapCascadesChanged += OnExtendCascadesChanged;

            // The first renderer writes the commands and counts; the second draws from them and
            // then resets the counts.
            _renderers.Add(new SydanexRenderer(RenderParams.ChunkCommandProcessor, CreateShadowmapDrawCommandBuffer));
            _renderers.Add(new SydanexRenderer(RenderParams.ShadowmapDraw, DrawShadowmapDrawCommandBuffer));
            foreach (SydanexRenderer _r in _renderers)
            {
                _mod.CApi.Event.RegisterRenderer(_r, _r.RenderStage, _r.ProfilingName);
            }

            _quad = _mod.CApi.Render.UploadMesh(QuadMeshUtil.GetQuad());


            SetupFramebuffers();

            // If the client is already running, the patched game shaders must be recompiled, so a
            // shader reload is requested instead of building programs here. On a cold start the
            // programs are built now and the first-frame initializer is started.
            if (_mod.ClientStarted)
            {
                _mod.RequestReload(EffectLoadFlags.ReloadShaders);
            }
            else
            {
                SetupShaders();
                StartFirstFrameInitializer();
            }
        }

        protected override bool GetEnabled() => _mod.ModSettings.ShadowEffectsEnabled && _mod.ModSettings.TerrainShadowsEnabled;
        protected override void SubscribeToEnabled()
        {
            _mod.ModSettings.OnShadowEffectsEnabledChanged += OnEnabledChanged;
            _mod.ModSettings.OnTerrainShadowsEnabledChanged += OnEnabledChanged;
        }

        /// <summary>
        /// The new value is ignored; any change requests a full terrain shadow reload.
        /// </summary>
        protected void OnExtendCascadesChanged(bool e)
        {
            _mod.RequestReload(EffectLoadFlags.TerrainShadows);
        }
        
        public override bool SetupShaders()
        {
            try
            {
                // Old programs are disposed first, so a reload replaces GL programs rather than
                // accumulating them.
                _shadowmapProgram?.Dispose();
                _shadowmapProgram = new ShadowmapProgram(_mod);
                _mod.CApi.Shader.RegisterFileShaderProgram("terrainshadowmap", _shadowmapProgram);
                _shadowmapProgram.Initialize();
                _shadowmapProgram.MapSizes = _terrainShadowMapSizes;

                _chunkCommandProcessorProgram?.Dispose();
                _chunkCommandProcessorProgram = new ChunkCommandProcessorProgram(_mod);
                ShaderProgramCompute.LoadComputeShader("terrainshadowmap", _chunkCommandProcessorProgram);
                _chunkCommandProcessorProgram.Profile = ChunkCommandProcessorProgram.Profiles[0];
                // A one-hot mask of the region's registry index; for example, index 2 gives 0b100.
                _chunkCommandProcessorProgram.EffectRegistryBit = (byte)(1 << _processorFeedbackRegion.RegistryIndex);
                _chunkCommandProcessorProgram.Initialize();
            }
            catch (Exception e) when (e is ShaderCompileException or ShaderLoadException)
            {
                // Only shader compile and load failures are logged here, and both are rethrown, so
                // a failed compile still aborts loading.
                _mod.Mod.Logger.Error(e);
                throw;
            }

            return true;
        }

        protected override void SetupFramebuffers()
        {
            // Generate shadow framebuffer
            try
            {
                // Old framebuffers go first, so a rebuild such as one after a resize does not keep
                // stale ones.
                DisposeOwnedFramebuffers();

                // Cached to restore the viewport after the shadow draws.
                _screenSize = RenriLia.RenriLiaModSystem.Instance.FetchScreenSize();

                // The four buffers are created in one call; their order here must match the array
                // handed to DeleteBuffers on dispose, and here on a rebuild.
                DeleteBuffers(4, [_shadowmapNearCommandBuffer, _shadowmapFarCommandBuffer, _shadowmapChunkUniformSSBO, _shadowmapAtomicCountBuffer]);
                int[] _cmdBuffers = new int[4];
                GL.CreateBuffers(4, _cmdBuffers);
                _shadowmapNearCommandBuffer = _cmdBuffers[0];
                // Flags 0 give immutable storage with no mapping and no client uploads, so
                // contents come only from GPU-side writes such as the compute pass and
                // ClearNamedBufferData. Each command buffer holds 80000 entries.
                GL.NamedBufferStorage(_shadowmapNearCommandBuffer, 80000 * Marshal.SizeOf<DAICommand>(), IntPtr.Zero, 0);
                _shadowmapFarCommandBuffer = _cmdBuffers[1];
                GL.NamedBufferStorage(_shadowmapFarCommandBuffer, 80000 * Marshal.SizeOf<DAICommand>(), IntPtr.Zero, 0);
                _shadowmapChunkUniformSSBO = _cmdBuffers[2];
                // One ChunkUniformData entry per chunk pool slot.
                GL.NamedBufferStorage(_shadowmapChunkUniformSSBO, ChunkMemoryManager.ChunkPoolSize * Marshal.SizeOf<ChunkUniformData>(), IntPtr.Zero, 0);
                _shadowmapAtomicCountBuffer = _cmdBuffers[3];
                // Two uint counters, which places the far count at byte offset 4.
                GL.NamedBufferStorage(_shadowmapAtomicCountBuffer, 2 * sizeof(uint), IntPtr.Zero, 0);
                // Kept over a rebuild: the loaded programs hold it, and its size is not the screen's.
                _shadowmapMatrixUBO ??= NamedUBO.CreateWithType<float>(1, "ShadowmapMatrixes", 4, 16);

                // TexStorage3D below gives immutable storage that cannot be respecified, so the
                // old texture is deleted first. GetTextureID is then called so the next lines find
                // the handle in _newTextureNames.
                TryDeleteOwnedTexture(ShadowNearDepthHandle);
                GetTextureID(ShadowNearDepthHandle);

                FrameBufferRef shadowmapNearRef = new FrameBufferRef
                {
                    FboId = GenFramebuffer(),
                    Width = _terrainShadowMapSizes[0],
                    Height = _terrainShadowMapSizes[0],
                    DepthTextureId = _newTextureNames[ShadowNearDepthHandle]
                };
                BindFramebuffer(FramebufferTarget.Framebuffer, shadowmapNearRef.FboId);
                BindTexture(TextureTarget.Texture2DArray, _newTextureNames[ShadowNearDepthHandle]);
                // One mip level of 24-bit depth, two layers of 2048x2048.
                TexStorage3D(TextureTarget3d.Texture2DArray, 1, SizedInternalFormat.DepthComponent24, _terrainShadowMapSizes[0], _terrainShadowMapSizes[0], 2);
                // Compare mode makes the texture sample as a shadow sampler that returns the
                // Lequal test result. With linear filtering, neighbouring comparison results are
                // blended, which softens shadow edges.
                TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureCompareMode, (float)TextureCompareMode.CompareRToTexture);
                TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureCompareFunc, (float)DepthFunction.Lequal);
                TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureMagFilter, (float)TextureMinFilter.Linear);
                TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureMinFilter, (float)TextureMinFilter.Linear);
                // Attaching without a layer index makes a layered attachment covering both array
                // layers, so a draw can target either layer.
                FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, _newTextureNames[ShadowNearDepthHandle], 0);

                // An incomplete framebuffer stops setup with an exception naming the status, and
                // the far map is then not built.
                FramebufferErrorCode _framebufferStatus = GL.Ext.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
                if (_framebufferStatus != FramebufferErrorCode.FramebufferComplete)
                {
                    throw new Exception($"[SydanexShadow] Could not create terrain shadowmap near framebuffer: {_framebufferStatus}");
                }

                _framebuffers[(int)EnumShadowEffectsFBO.ShadowNear] = shadowmapNearRef;

                TryDeleteOwnedTexture(ShadowFarDepthHandle);
                GetTextureID(ShadowFarDepthHandle);

                FrameBufferRef shadowmapFarRef = new FrameBufferRef
                {
                    FboId = GenFramebuffer(),
                    Width = _terrainShadowMapSizes[1],
                    Height = _terrainShadowMapSizes[1],
                    DepthTextureId = _newTextureNames[ShadowFarDepthHandle]
                };
                BindFramebuffer(FramebufferTarget.Framebuffer, shadowmapFarRef.FboId);
                BindTexture(TextureTarget.Texture2DArray, _newTextureNames[ShadowFarDepthHandle]);
                // Same layout as the near map, at 1024x1024.
                TexStorage3D(TextureTarget3d.Texture2DArray, 1, SizedInternalFormat.DepthComponent24, _terrainShadowMapSizes[1], _terrainShadowMapSizes[1], 2);
                TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureCompareMode, (float)TextureCompareMode.CompareRToTexture);
                TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureCompareFunc, (float)DepthFunction.Lequal);
                TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureMagFilter, (float)TextureMinFilter.Linear);
                TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureMinFilter, (float)TextureMinFilter.Linear);
                FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, _newTextureNames[ShadowFarDepthHandle], 0);
                _framebufferStatus = GL.Ext.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
                if (_framebufferStatus != FramebufferErrorCode.FramebufferComplete)
                {
                    throw new Exception($"[SydanexShadow] Could not create terrain shadowmap far framebuffer: {_framebufferStatus}");
                }

                _framebuffers[(int)EnumShadowEffectsFBO.ShadowFar] = shadowmapFarRef;

                // Rebinds the default framebuffer so later rendering is not sent into the far
                // shadowmap.
                BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            }
            catch (IncompleteFramebufferException e)
            {
                _mod.CApi.Logger.Error(e);
                throw;
            }
        }

        ///
        /// Shader Callbacks
        /// 

        private void OnShaderProgramLoaded(ShaderProgram program)
        {
            // Only pass names listed in Constants.ShadowingShaderProgram are touched; all other
            // programs load unchanged.
            if (Constants.ShadowingShaderProgram.Contains(program.PassName))
            {
                try
                {
                    // Defines are appended only when PatchShaderProgram reports success.
                    if (ShaderPatcher.PatchShaderProgram(program, TerrainShadowShaderPatches.s_terrainShadowPatches, TerrainShadowShaderPatches.s_patchWatermark))
                    {
                        if (program.PassName == "standard")
                            program.FragmentShader.PrefixCode += "#define CS_ISSTANDARD 1\r\n";
                        // Programs whose vertex shader reads per-face data from a faces array take
                        // the vertex path, and every other matched program takes the fragment
                        // path. Both stages receive the same define so they agree.
                        if (program.VertexShader.Code.Contains("FaceData vdata = faces["))
                        {
                            program.VertexShader.PrefixCode += "#define CS_VERTEXTERRAINSHADOWS 1\r\n";
                            program.FragmentShader.PrefixCode += "#define CS_VERTEXTERRAINSHADOWS 1\r\n";
                        }
                        else
                        {
                            program.VertexShader.PrefixCode += "#define CS_FRAGMENTTERRAINSHADOWS 1\r\n";
                            program.FragmentShader.PrefixCode += "#define CS_FRAGMENTTERRAINSHADOWS 1\r\n";
                        }
                    }
                }
                catch (InvalidPatchException e)
                {
                    _mod.Mod.Logger.Error(e);
                    throw;
                }

                // Runs whether or not the patch applied, and needs the UBO already built.
                // LoadEffect calls SetupFramebuffers, which creates it, before any shader setup or
                // reload.
                program.ubos[_shadowmapMatrixUBO.BlockName] = _shadowmapMatrixUBO;
            }
        }

        private void OnUpdatingFogAndLightProgramUniforms(ShaderProgramBase program)
        {
            // Programs without the terrainshadowsEnabled uniform are left untouched, as are all
            // calls made before both depth textures exist.
            if (program.HasUniform("terrainshadowsEnabled") && _newTextureNames.TryGetValue(ShadowNearDepthHandle, out int shadowmapNearTarget) && _newTextureNames.TryGetValue(ShadowFarDepthHandle, out int shadowmapFarTarget))
            {
                // Sampler units are set before the enabled check, so even with shadows off these
                // samplers point at units 11 and 12.
                program.Uniform("terrainShadowNear", 11);
                program.Uniform("terrainShadowFar", 12);
                // UniformsReady stays false until the first command pass has run Update, so no
                // empty cascade data is sent before then.
                if (_enabled && _mod.ModSettings.TerrainShadowsEnabled && _shadowmapProgram.UniformsReady)
                {
                    ActiveTexture(TextureUnit.Texture11);
                    BindTexture(TextureTarget.Texture2DArray, shadowmapNearTarget);
                    ActiveTexture(TextureUnit.Texture12);
                    BindTexture(TextureTarget.Texture2DArray, shadowmapFarTarget);

                    program.Uniform("terrainshadowsEnabled", 1);
                    program.Uniform("terrainShadowsMax", _mod.ModSettings.TerrainShadowMax);
                    program.Uniform("sunDir", _shadowmapProgram.SunDir);
                    program.Uniform("splitEdges", _shadowmapProgram.SplitEdges);
                    program.Uniform("shadowNormalOffsets", _shadowmapProgram.NormalOffsetScales);
                    // Passed as the count minus one; for example, 3 cascades gives 2.
                    program.Uniform("cascadeCount", _shadowmapProgram.CascadeCnt - 1);
                    // Inverted: the default MixWithBaseShadows of false sends 1.
                    program.Uniform("dontMixWithBaseShadows", _mod.ModSettings.MixWithBaseShadows ? 0 : 1);
                }
                else
                {
                    // Only the flag is written when shadows are off or not yet ready.
                    program.Uniform("terrainshadowsEnabled", 0);
                }
            }
        }

        // Note that this isn't called until _after_ the game is able to draw
        internal override void OnFirstFrameRendered()
        {
            SetEnabled();
        }

        /// <summary>
        /// Bind buffer draw command calls for creating terrain shadowmap draw commands.
        /// </summary>
        internal void CreateShadowmapDrawCommandBuffer()
        {
            if (!_enabled || !_mod.ModSettings.TerrainShadowsEnabled) return;

            // Create draw commands and populate uniform block
            if (_debug) PushDebugGroup(DebugSourceExternal.DebugSourceApplication, 0, -1, "Sydanex: Shadowmap Commands");

            // Invalidated before the cascade matrices are rewritten below.
            _shadowmapMatrixUBO.Invalidate();

            // The negated sun position is the direction light travels; for example, a sun at (0,
            // 1, 0) gives (0, -1, 0).
            _chunkCommandProcessorProgram.OrthographicDir = -1 * _mod.CApi.Render.ShaderUniforms.SunPosition3D;

            // Generate the matrixes for the cascades
            Matrixf res = new();
            // Projection times the origin-relative camera matrix, so the extracted planes are
            // relative to the camera rather than in world space.
            res.Set(_mod.CApi.Render.CurrentProjectionMatrix).Mul(_mod.CApi.Render.CameraMatrixOriginf);
            CSMath.ExtractFrustumPlanes(res.Values, true, out float[] _cameraPlanes);

            _chunkCommandProcessorProgram.MainCameraFrustumPlanes = _cameraPlanes;

            // Update must run first, because CascadeCnt, CascadeMatrixes, the slice and culling
            // planes and the facings read below all come from it.
            _shadowmapProgram.Update(
                _mod.CApi.Render.ShaderUniforms.SunPosition3D, _mod.Client.EntityPlayer.CameraPos, _mod.CApi.Render.CameraMatrixOriginf, _mod.Client.MainCamera.Fov, _cameraPlanes);
            for (int i = 0; i < _shadowmapProgram.CascadeCnt; i++)
            {
                res.Identity();
                // Slot i receives ClipToUV multiplied by cascade i's matrix.
                Mat4f.Mul(res.Values, CSMath.ClipToUV, _shadowmapProgram.CascadeMatrixes[i].Values);
                _shadowmapMatrixUBO.CopyToIndex<float>(i, res.Values.AsSpan());
            }
            _shadowmapMatrixUBO.Update();

            _chunkCommandProcessorProgram.NearFarCullingPlanes = _shadowmapProgram.GetSlicePlanes();
            _chunkCommandProcessorProgram.FrustumFacing = _shadowmapProgram.FrustumFacing;
            _chunkCommandProcessorProgram.LTRBFacings = _shadowmapProgram.GetFacingsAsVec4i();
            _chunkCommandProcessorProgram.CullingPlanes = _shadowmapProgram.CullingPlanes;
            _chunkCommandProcessorProgram.ExtraSlicePlane = _shadowmapProgram.ExtraSlicePlane;
            _chunkCommandProcessorProgram.PlayerWorldPos = _mod.Client.EntityPlayer.CameraPos;
            _chunkCommandProcessorProgram.CameraWorldPos = _mod.Client.EntityPlayer.CameraPos;

            // Set here so the fog and light uniform callback starts binding shadows only once
            // cascade data exists.
            _shadowmapProgram.UniformsReady = true;

            // Dispatch compute shader
            _chunkCommandProcessorProgram.Use();

            // Feedback is requested only when the region has no pending result.
            _chunkCommandProcessorProgram.FeedbackEnabled = !_processorFeedbackRegion.Pending;

            // Binding points must match the compute shader: counters at 0, chunk data at 3, and
            // near and far commands at 4 and 5.
            BindBufferBase(BufferRangeTarget.AtomicCounterBuffer, 0, _shadowmapAtomicCountBuffer);
            BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 3, _shadowmapChunkUniformSSBO);
            BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 4, _shadowmapNearCommandBuffer);
            BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 5, _shadowmapFarCommandBuffer);

            _mod.MemoryManager.DispatchProcessing(_processorFeedbackRegion);


            _chunkCommandProcessorProgram.Stop();
            if (_debug) PopDebugGroup();
        }

        /// <summary>
        /// Perform draws for the terrain shadowmap cascades
        /// </summary>
        internal void DrawShadowmapDrawCommandBuffer()
        {
            if (!_enabled || !_mod.ModSettings.TerrainShadowsEnabled) return;

            // Draw to depth texture
            if (_debug) PushDebugGroup(DebugSourceExternal.DebugSourceApplication, 0, -1, "Sydanex: Shadowmap MultiDraw");

            // The bound framebuffer is saved so it can be restored at the end.
            int _previousFrameBuffer = FetchCurrentFBO("DrawShadowmap");
            // Commands are drawn as points, so point size comes from the shader.
            Enable(EnableCap.ProgramPointSize);
            Enable(EnableCap.DepthTest);
            // Depth clamp keeps casters beyond the shadow near and far planes from being clipped;
            // they write clamped depth instead.
            Enable(EnableCap.DepthClamp);
            DepthFunc(DepthFunction.Less);


            _mod.MemoryManager.BindBrickPoolVoxelArray();
            // The counter buffer becomes the parameter buffer, so the number of draws comes
            // straight from the GPU counts without a readback.
            BindBuffer(BufferTarget.ParameterBuffer, _shadowmapAtomicCountBuffer);

            BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 3, _shadowmapChunkUniformSSBO);
            _shadowmapProgram.Use();

            // Near pass: clear depth, set the viewport to 2048x2048, then draw using the count at
            // byte 0, capped at 20000 commands.
            _mod.CApi.Render.FrameBuffer = _framebuffers[(int)EnumShadowEffectsFBO.ShadowNear];
            Clear(ClearBufferMask.DepthBufferBit);
            Viewport(0, 0, _terrainShadowMapSizes[0], _terrainShadowMapSizes[0]);
            
            BindBuffer(BufferTarget.DrawIndirectBuffer, _shadowmapNearCommandBuffer);
            // Also bound as storage block 4 so the shader can read the command array it draws
            // from.
            BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 4, _shadowmapNearCommandBuffer);
            MultiDrawArraysIndirectCount(PrimitiveType.Points, IntPtr.Zero, IntPtr.Zero, 20000, Marshal.SizeOf<DAICommand>());

            // Far pass: the same steps on the 1024x1024 map, with the count read at byte 4.
            _mod.CApi.Render.FrameBuffer = _framebuffers[(int)EnumShadowEffectsFBO.ShadowFar];
            Clear(ClearBufferMask.DepthBufferBit);
            Viewport(0, 0, _terrainShadowMapSizes[1], _terrainShadowMapSizes[1]);
            BindBuffer(BufferTarget.DrawIndirectBuffer, _shadowmapFarCommandBuffer);
            BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 4, _shadowmapFarCommandBuffer);
            MultiDrawArraysIndirectCount(PrimitiveType.Points, IntPtr.Zero, new IntPtr(4), 20000, Marshal.SizeOf<DAICommand>());

            _shadowmapProgram.Stop();
            // Both counters are zeroed after drawing, since null data fills with zero, so the next
            // compute pass starts counting from zero.
            ClearNamedBufferData(_shadowmapAtomicCountBuffer, PixelInternalFormat.R32ui, PixelFormat.RedInteger, PixelType.UnsignedInt, IntPtr.Zero);

            if (_debug) PopDebugGroup();

            // Depth test and clamp are switched off again, and the viewport and framebuffer return
            // to the screen size and the saved target.
            Disable(EnableCap.DepthTest);
            Disable(EnableCap.DepthClamp);

            Viewport(0, 0, _screenSize.Width, _screenSize.Height);
            BindFramebuffer(FramebufferTarget.Framebuffer, _previousFrameBuffer);
        }



        protected override void DisposeManaged()
        {
            foreach (SydanexRenderer _r in _renderers)
            {
                // Each renderer is unregistered from its stage before it is disposed.
                _mod.CApi.Event.UnregisterRenderer(_r, _r.RenderStage);
                _r.Dispose();
            }

            _mod.Events.OnShaderProgramLoaded -= OnShaderProgramLoaded;
            _mod.Events.OnUpdatingFogAndLightProgramUniforms -= OnUpdatingFogAndLightProgramUniforms;
            // Also removes the two handlers added in SubscribeToEnabled.
            _mod.ModSettings.OnShadowEffectsEnabledChanged -= OnEnabledChanged;
            _mod.ModSettings.OnTerrainShadowsEnabledChanged -= OnEnabledChanged;
            _mod.ModSettings.OnExtendShadowmapCascadesChanged -= OnExtendCascadesChanged;
        }

        protected override void DisposeUnmanaged()
        {
            _mod.CApi.Render.DeleteMesh(_quad);
            DeleteBuffers(4, [_shadowmapNearCommandBuffer, _shadowmapFarCommandBuffer, _shadowmapChunkUniformSSBO, _shadowmapAtomicCountBuffer]);
            // The fence is deleted only if it currently names a sync object.
            if (IsSync(_processorFeedbackRegion.Fence)) DeleteSync(_processorFeedbackRegion.Fence);
            _shadowmapMatrixUBO?.Dispose();
            _chunkCommandProcessorProgram?.Dispose();
            _shadowmapProgram?.Dispose();
        }
    }
}

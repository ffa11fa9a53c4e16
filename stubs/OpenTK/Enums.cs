// Stand-in for OpenTK's OpenGL enums: only the members that are used, with OpenGL's own values.
namespace OpenTK.Graphics.OpenGL;

public enum PixelFormat { DepthComponent = 0x1902, Red = 0x1903, Rgba = 0x1908, RedInteger = 0x8D94 }
public enum PixelType { UnsignedByte = 0x1401, UnsignedInt = 0x1405, Float = 0x1406, HalfFloat = 0x140B }
public enum PixelInternalFormat { Rgba8 = 0x8058, DepthComponent24 = 0x81A6, R16f = 0x822D, R32ui = 0x8236, Rgba16f = 0x881A }
public enum SizedInternalFormat { Rgba8 = 0x8058, DepthComponent24 = 0x81A6, R16f = 0x822D, R32ui = 0x8236, Rgba32f = 0x8814, Rgba16f = 0x881A }
[Flags] public enum BufferStorageFlags { None = 0, DynamicStorageBit = 0x0100 }
public enum BufferRangeTarget { UniformBuffer = 0x8A11, ShaderStorageBuffer = 0x90D2, AtomicCounterBuffer = 0x92C0 }
public enum BufferTarget { ParameterBuffer = 0x80EE, ArrayBuffer = 0x8892, ElementArrayBuffer = 0x8893, UniformBuffer = 0x8A11, DrawIndirectBuffer = 0x8F3F, ShaderStorageBuffer = 0x90D2 }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31, ComputeShader = 0x91B9 }
public enum GetPName { Viewport = 0x0BA2, BlendDst = 0x0BE0, BlendSrc = 0x0BE1, CurrentProgram = 0x8B8D, DrawFramebufferBinding = 0x8CA6, ReadFramebufferBinding = 0x8CAA }
public enum EnableCap { CullFace = 0x0B44, DepthTest = 0x0B71, Blend = 0x0BE2, ProgramPointSize = 0x8642, DepthClamp = 0x864F }
public enum TextureTarget { Texture2D = 0x0DE1, Texture2DArray = 0x8C1A, TextureCubeMap = 0x8513, TextureCubeMapPositiveX = 0x8515 }
public enum TextureTarget2d { Texture2D = 0x0DE1, TextureCubeMap = 0x8513 }
public enum TextureTarget3d { Texture2DArray = 0x8C1A }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureMaxLevel = 0x813D, TextureCompareMode = 0x884C, TextureCompareFunc = 0x884D }
public enum TextureMinFilter { Nearest = 0x2600, Linear = 0x2601, LinearMipmapLinear = 0x2703 }
public enum TextureMagFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureCompareMode { CompareRefToTexture = 0x884E, CompareRToTexture = 0x884E }
public enum DepthFunction { Less = 0x0201, Lequal = 0x0203 }
public enum All { Nearest = 0x2600 }
public enum TextureAccess { ReadOnly = 0x88B8, WriteOnly = 0x88B9, ReadWrite = 0x88BA }
public enum FramebufferTarget { ReadFramebuffer = 0x8CA8, DrawFramebuffer = 0x8CA9, Framebuffer = 0x8D40 }
public enum FramebufferAttachment { ColorAttachment0 = 0x8CE0, ColorAttachment1 = 0x8CE1, ColorAttachment2 = 0x8CE2, ColorAttachment3 = 0x8CE3, DepthAttachment = 0x8D00 }
public enum DrawBuffersEnum { ColorAttachment0 = 0x8CE0, ColorAttachment1 = 0x8CE1, ColorAttachment2 = 0x8CE2, ColorAttachment3 = 0x8CE3 }
public enum FramebufferErrorCode { FramebufferComplete = 0x8CD5 }
public enum DebugSourceExternal { DebugSourceThirdParty = 0x8249, DebugSourceApplication = 0x824A }
[Flags] public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }
public enum ClearBuffer { Color = 0x1800, Depth = 0x1801 }
public enum BlitFramebufferFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum PrimitiveType { Points = 0, Triangles = 4 }
public enum CullFaceMode { Front = 0x0404, Back = 0x0405 }
public enum TextureUnit { Texture0 = 0x84C0, Texture1 = 0x84C1, Texture10 = 0x84CA, Texture11 = 0x84CB, Texture12 = 0x84CC }
[Flags] public enum MemoryBarrierFlags { ShaderImageAccessBarrierBit = 0x20, CommandBarrierBit = 0x40, BufferUpdateBarrierBit = 0x200, AtomicCounterBarrierBit = 0x1000, ShaderStorageBarrierBit = 0x2000 }
public enum BlendingFactor { Zero = 0, One = 1, SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303, ConstantAlpha = 0x8003, OneMinusConstantAlpha = 0x8004 }
public enum SyncCondition { SyncGpuCommandsComplete = 0x9117 }
public enum WaitSyncFlags { None = 0 }
[Flags] public enum ClientWaitSyncFlags { None = 0, SyncFlushCommandsBit = 1 }
public enum WaitSyncStatus { AlreadySignaled = 0x911A, TimeoutExpired = 0x911B, ConditionSatisfied = 0x911C, WaitFailed = 0x911D }

// Stand-in for OpenTK's GL (OpenTK.Graphics.OpenGL): each call updates GLDevice; nothing is drawn.
using System.Runtime.InteropServices;
using D = OpenTK.Graphics.OpenGL.GLDevice;

namespace OpenTK.Graphics.OpenGL;

public static partial class GL
{
	public static class Ext
	{
		/// <summary>
		/// Always reports complete, whatever is attached to the framebuffer. OpenGL checks the
		/// attachments and can report an incomplete framebuffer.
		/// </summary>
		public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) => FramebufferErrorCode.FramebufferComplete;
	}

	#region Buffers
	public static void CreateBuffers(int n, out int buffers) => buffers = GenBuffer();

	public static void CreateBuffers(int n, int[] buffers)
	{
		for (int i = 0; i < n; i++) buffers[i] = GenBuffer();
	}

	static int GenBuffer()
	{
		lock (D.Gate)
		{
			int id = D.NewId();
			D.Buffers[id] = [];
			return id;
		}
	}

	/// <summary>
	/// flags is ignored here, so a buffer made with None can still be written by
	/// NamedBufferSubData. OpenGL refuses that for immutable storage without DynamicStorageBit.
	/// Calling this again on the same buffer simply reallocates it, where OpenGL raises an error.
	/// </summary>
	public static void NamedBufferStorage(int buffer, int size, IntPtr data, BufferStorageFlags flags) => Allocate(buffer, size, data);

	static void Allocate(int buffer, int size, IntPtr data)
	{
		lock (D.Gate)
		{
			byte[] bytes = D.Buffers[buffer] = new byte[size];
			if (data != 0) Marshal.Copy(data, bytes, 0, size);
		}
	}

	public static void NamedBufferSubData(int buffer, IntPtr offset, int size, IntPtr data)
	{
		lock (D.Gate) Marshal.Copy(data, D.Buffers[buffer], (int)offset, size);
	}

	public static void GetNamedBufferSubData(int buffer, IntPtr offset, int size, IntPtr data)
	{
		lock (D.Gate) Marshal.Copy(D.Buffers[buffer], (int)offset, data, size);
	}

	public static void GetNamedBufferSubData<T>(int buffer, IntPtr offset, int size, T[] data) where T : struct
	{
		lock (D.Gate) D.Buffers[buffer].AsSpan((int)offset, size).CopyTo(MemoryMarshal.AsBytes(data.AsSpan()));
	}

	// data is one element of the internal format, repeated over the whole buffer; none clears to zero.
	public static void ClearNamedBufferData(int buffer, PixelInternalFormat internalformat, PixelFormat format, PixelType type, IntPtr data)
	{
		// format and type are ignored here: data's bytes are copied as they stand, whereas OpenGL
		// converts them from format and type into the internal format. Example: a 10-byte buffer
		// cleared as R32ui takes 4-byte elements at offsets 0 and 4, and its last 2 bytes keep
		// their old contents.
		int size = internalformat switch { PixelInternalFormat.R16f => 2, PixelInternalFormat.Rgba16f => 8, _ => 4 };
		byte[] element = new byte[size];
		if (data != 0) Marshal.Copy(data, element, 0, size);
		lock (D.Gate)
		{
			byte[] bytes = D.Buffers[buffer];
			for (int i = 0; i + size <= bytes.Length; i += size) element.CopyTo(bytes, i);
		}
	}

	// The contents become undefined; keeping the old bytes is one valid outcome.
	public static void InvalidateBufferData(int buffer) { }

	public static void DeleteBuffers(int n, int[] buffers)
	{
		lock (D.Gate) for (int i = 0; i < n; i++) D.Buffers.Remove(buffers[i]);
	}

	public static void BindBuffer(BufferTarget target, int buffer) => D.BoundBuffers[target] = buffer;

	public static void BindBufferBase(BufferRangeTarget target, int index, int buffer) => D.IndexedBuffers[(target, index)] = (buffer, 0, -1);

	public static void BindBufferRange(BufferRangeTarget target, int index, int buffer, IntPtr offset, int size) => D.IndexedBuffers[(target, index)] = (buffer, offset, size);

	public static int GetUniformBlockIndex(int program, string uniformBlockName) => D.Assign(D.UniformBlocks, program, uniformBlockName);

	public static void UniformBlockBinding(int program, int uniformBlockIndex, int uniformBlockBinding) => D.UniformBlockBindings[(program, uniformBlockIndex)] = uniformBlockBinding;
	#endregion

	#region Programs and shaders
	public static int CreateProgram()
	{
		int id = D.NewId();
		D.Programs[id] = [];
		return id;
	}

	public static void AttachShader(int program, int shader) => D.Programs[program].Add(shader);

	// No vertex input is read, so attribute locations are not kept.
	public static void BindAttribLocation(int program, int index, string name) { }

	// Linking and compiling always succeed: there is no GLSL compiler behind the stand-in.
	public static void LinkProgram(int program) { }

	public static void GetProgram(int program, GetProgramParameterName pname, int[] @params) => @params[0] = 1;

	public static string GetProgramInfoLog(int program) => "";

	public static void UseProgram(int program) => D.CurrentProgram = program;

	public static void DeleteProgram(int program) => D.Programs.Remove(program);

	public static int CreateShader(ShaderType type)
	{
		int id = D.NewId();
		D.Shaders[id] = type;
		return id;
	}

	public static void ShaderSource(int shader, string source) => D.ShaderSources[shader] = source;

	public static void CompileShader(int shader) { }

	public static void GetShader(int shader, ShaderParameter pname, int[] @params) => @params[0] = 1;

	public static string GetShaderInfoLog(int shader) => "";

	public static void DeleteShader(int shader)
	{
		D.Shaders.Remove(shader);
		D.ShaderSources.Remove(shader);
	}
	#endregion

	#region Uniforms
	public static int GetUniformLocation(int program, string name) => D.Assign(D.UniformLocations, program, name);

	// Location -1 is GL's "no such uniform", which GL ignores.
	static void Set(int location, object value)
	{
		if (location != -1) D.Uniforms[(D.CurrentProgram, location)] = value;
	}

	public static void Uniform1(int location, int v0) => Set(location, v0);
	public static void Uniform1(int location, float v0) => Set(location, v0);
	public static void Uniform2(int location, int v0, int v1) => Set(location, new[] { v0, v1 });
	public static void Uniform2(int location, float v0, float v1) => Set(location, new[] { v0, v1 });
	public static void Uniform3(int location, int v0, int v1, int v2) => Set(location, new[] { v0, v1, v2 });
	public static void Uniform3(int location, float v0, float v1, float v2) => Set(location, new[] { v0, v1, v2 });
	public static void Uniform3(int location, double x, double y, double z) => Set(location, new[] { x, y, z });
	public static void Uniform4(int location, int v0, int v1, int v2, int v3) => Set(location, new[] { v0, v1, v2, v3 });
	public static void Uniform4(int location, float v0, float v1, float v2, float v3) => Set(location, new[] { v0, v1, v2, v3 });
	/// <summary>
	/// transpose is ignored: the values are stored in the order given, where OpenGL would transpose
	/// them when it is true.
	/// </summary>
	public static void UniformMatrix3(int location, int count, bool transpose, float[] value) => Set(location, value[..(9 * count)]);
	public static void UniformMatrix4(int location, int count, bool transpose, float[] value) => Set(location, value[..(16 * count)]);
	public static void UniformMatrix4x2(int location, int count, bool transpose, float[] value) => Set(location, value[..(8 * count)]);
	public static void UniformMatrix2x4(int location, int count, bool transpose, float[] value) => Set(location, value[..(8 * count)]);
	#endregion

	#region Textures
	public static int GenTexture()
	{
		int id = D.NewId();
		D.Textures[id] = new();
		return id;
	}

	/// <summary>
	/// Bindings that name the deleted texture stay in place here. OpenGL resets the deleted
	/// texture's bindings to zero.
	/// </summary>
	public static void DeleteTexture(int texture) => D.Textures.Remove(texture);

	public static void ActiveTexture(TextureUnit texture) => D.ActiveUnit = texture - TextureUnit.Texture0;

	public static void BindTexture(TextureTarget target, int texture)
	{
		D.BoundTextures[(D.ActiveUnit, target)] = texture;
		if (D.Textures.TryGetValue(texture, out GLTexture t)) t.Target = target;
	}

	static GLTexture Bound(TextureTarget target) => D.Textures[D.BoundTextures[(D.ActiveUnit, target)]];

	static void Define(GLTexture t, int level, int levels, int format, int width, int height, int depth)
	{
		if (level == 0) (t.Width, t.Height, t.Depth, t.InternalFormat) = (width, height, depth, format);
		t.Levels = Math.Max(t.Levels, levels);
	}

	public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) => Bound(target).Params[pname] = param;

	public static void TexParameter(TextureTarget target, TextureParameterName pname, float param) => Bound(target).Params[pname] = param;

	public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels) =>
		Define(Bound(target), level, level + 1, (int)internalformat, width, height, 1);

	public static void TexStorage2D(TextureTarget2d target, int levels, SizedInternalFormat internalformat, int width, int height) =>
		Define(Bound((TextureTarget)target), 0, levels, (int)internalformat, width, height, 1);

	public static void TexStorage3D(TextureTarget3d target, int levels, SizedInternalFormat internalformat, int width, int height, int depth) =>
		Define(Bound((TextureTarget)target), 0, levels, (int)internalformat, width, height, depth);

	// Texel contents are not kept.
	public static void TexSubImage2D(TextureTarget target, int level, int xoffset, int yoffset, int width, int height, PixelFormat format, PixelType type, IntPtr pixels) { }

	public static void GenerateTextureMipmap(int texture) => Mipmaps(D.Textures[texture]);

	/// <summary>
	/// TextureMaxLevel is not applied here, unlike OpenGL, so the count always runs down to 1×1.
	/// Example: a 1024×300 texture gives ILogB(1024) = 10, so 11 levels; a texture with no size yet
	/// gets 1.
	/// </summary>
	static void Mipmaps(GLTexture t) => t.Levels = 1 + Math.ILogB(Math.Max(1, Math.Max(t.Width, t.Height)));

	public static void BindImageTexture(int unit, int texture, int level, bool layered, int layer, TextureAccess access, SizedInternalFormat format) => D.ImageUnits[unit] = texture;

	public static void ClearTexImage(int texture, int level, PixelFormat format, PixelType type, IntPtr data) =>
		D.Record(nameof(ClearTexImage), texture, level, format, type, data);
	#endregion

	#region Framebuffers
	public static int GenFramebuffer()
	{
		int id = D.NewId();
		D.Framebuffers[id] = [];
		return id;
	}

	public static void DeleteFramebuffer(int framebuffer)
	{
		D.Framebuffers.Remove(framebuffer);
		if (D.DrawFramebuffer == framebuffer) D.DrawFramebuffer = 0;
		if (D.ReadFramebuffer == framebuffer) D.ReadFramebuffer = 0;
	}

	public static void BindFramebuffer(FramebufferTarget target, int framebuffer)
	{
		if (target != FramebufferTarget.ReadFramebuffer) D.DrawFramebuffer = framebuffer;
		if (target != FramebufferTarget.DrawFramebuffer) D.ReadFramebuffer = framebuffer;
	}

	static Dictionary<FramebufferAttachment, int> Attachments(FramebufferTarget target) =>
		D.Framebuffers[target == FramebufferTarget.ReadFramebuffer ? D.ReadFramebuffer : D.DrawFramebuffer];

	public static void FramebufferTexture(FramebufferTarget target, FramebufferAttachment attachment, int texture, int level) => Attachments(target)[attachment] = texture;

	public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textarget, int texture, int level) => Attachments(target)[attachment] = texture;

	public static void FramebufferTextureLayer(FramebufferTarget target, FramebufferAttachment attachment, int texture, int level, int layer) => Attachments(target)[attachment] = texture;

	// Nothing is drawn, so which attachments a draw would write to is not kept.
	public static void DrawBuffers(int n, DrawBuffersEnum[] bufs) { }

	public static void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, ClearBufferMask mask, BlitFramebufferFilter filter) =>
		D.Record(nameof(BlitFramebuffer), D.ReadFramebuffer, srcX0, srcY0, srcX1, srcY1, dstX0, dstY0, dstX1, dstY1, mask, filter);
	#endregion

	#region Fixed state
	public static void Enable(EnableCap cap) => D.Enabled.Add(cap);

	public static void Disable(EnableCap cap) => D.Enabled.Remove(cap);

	public static bool IsEnabled(EnableCap cap) => D.Enabled.Contains(cap);

	public static void GetInteger(GetPName pname, int[] data)
	{
		if (pname == GetPName.Viewport) D.Viewport.CopyTo(data, 0);
		else data[0] = pname switch
		{
			GetPName.DrawFramebufferBinding => D.DrawFramebuffer,
			GetPName.ReadFramebufferBinding => D.ReadFramebuffer,
			GetPName.BlendSrc => (int)D.BlendSrc,
			GetPName.BlendDst => (int)D.BlendDst,
			_ => D.CurrentProgram
		};
	}

	public static void BlendFunc(BlendingFactor sfactor, BlendingFactor dfactor) => (D.BlendSrc, D.BlendDst) = (sfactor, dfactor);

	public static void BlendColor(float red, float green, float blue, float alpha) => D.BlendColor = [red, green, blue, alpha];

	public static void ClearColor(float red, float green, float blue, float alpha) => D.ClearColor = [red, green, blue, alpha];

	public static void ColorMask(bool red, bool green, bool blue, bool alpha) => D.ColorMask = [red, green, blue, alpha];

	public static void DepthMask(bool flag) => D.DepthMask = flag;

	public static void DepthFunc(DepthFunction func) => D.DepthFunc = func;

	public static void CullFace(CullFaceMode mode) => D.CullFace = mode;

	public static void Viewport(int x, int y, int width, int height) => D.Viewport = [x, y, width, height];

	public static void PushDebugGroup(DebugSourceExternal source, int id, int length, string message) => D.DebugGroups.Push(message);

	/// <summary>
	/// Popping an empty group stack throws InvalidOperationException here, where OpenGL only
	/// records a stack underflow error.
	/// </summary>
	public static void PopDebugGroup() => D.DebugGroups.Pop();

	// The stand-in's writes are visible at once.
	public static void MemoryBarrier(MemoryBarrierFlags barriers) { }
	#endregion

	#region Vertex arrays, draws and dispatches
	public static int GenVertexArray()
	{
		int id = D.NewId();
		D.VertexArrays.Add(id);
		return id;
	}

	public static void BindVertexArray(int array) => D.VertexArray = array;

	public static void DeleteVertexArray(int array)
	{
		D.VertexArrays.Remove(array);
		if (D.VertexArray == array) D.VertexArray = 0;
	}

	public static void Clear(ClearBufferMask mask) => D.Record(nameof(Clear), mask);

	public static void ClearBuffer(ClearBuffer buffer, int drawbuffer, float[] value) => D.Record(nameof(ClearBuffer), buffer, drawbuffer, value[..]);

	public static void DrawArrays(PrimitiveType mode, int first, int count) => D.Record(nameof(DrawArrays), mode, first, count);

	public static void MultiDrawArraysIndirectCount(PrimitiveType mode, IntPtr indirect, IntPtr drawcount, int maxdrawcount, int stride) =>
		D.Record(nameof(MultiDrawArraysIndirectCount), mode, indirect, drawcount, maxdrawcount, stride);

	public static void DispatchCompute(int num_groups_x, int num_groups_y, int num_groups_z) => D.Record(nameof(DispatchCompute), num_groups_x, num_groups_y, num_groups_z);
	#endregion

	#region Syncs (always signalled: nothing runs behind the stand-in)
	public static IntPtr FenceSync(SyncCondition condition, WaitSyncFlags flags)
	{
		lock (D.Gate)
		{
			IntPtr sync = D.NewId();
			D.Syncs.Add(sync);
			return sync;
		}
	}

	public static bool IsSync(IntPtr sync)
	{
		lock (D.Gate) return D.Syncs.Contains(sync);
	}

	public static void DeleteSync(IntPtr sync)
	{
		lock (D.Gate) D.Syncs.Remove(sync);
	}

	public static WaitSyncStatus ClientWaitSync(IntPtr sync, ClientWaitSyncFlags flags, long timeout) =>
		IsSync(sync) ? WaitSyncStatus.AlreadySignaled : WaitSyncStatus.WaitFailed;
	#endregion
}

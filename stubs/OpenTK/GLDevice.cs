// Stand-in for the OpenGL device behind OpenTK's GL: the state the GL calls leave, for the host
// and the tests to read. No rendering; draws, dispatches, clears and blits are recorded in Calls.
namespace OpenTK.Graphics.OpenGL;

public record GLCall(string Name, int Program, int Framebuffer, object[] Args);

public class GLTexture
{
	public TextureTarget Target;
	public int Width, Height, Depth, Levels, InternalFormat;
	public readonly Dictionary<TextureParameterName, float> Params = [];
}

public static class GLDevice
{
	// Buffers are read and written from processor tasks too, so buffer calls take this lock.
	public static readonly Lock Gate = new();

	public static int LastId, DrawFramebuffer, ReadFramebuffer, CurrentProgram, ActiveUnit, VertexArray;
	public static BlendingFactor BlendSrc, BlendDst;
	public static DepthFunction DepthFunc;
	public static CullFaceMode CullFace;
	public static bool DepthMask;
	public static bool[] ColorMask;
	public static int[] Viewport;
	public static float[] BlendColor, ClearColor;
	public static HashSet<EnableCap> Enabled { get; private set; }
	public static Stack<string> DebugGroups { get; private set; }
	public static Dictionary<(int Program, int Location), object> Uniforms { get; private set; }
	public static Dictionary<int, Dictionary<string, int>> UniformLocations { get; private set; }
	public static Dictionary<int, Dictionary<string, int>> UniformBlocks { get; private set; }
	public static Dictionary<(int Program, int Block), int> UniformBlockBindings { get; private set; }
	public static Dictionary<int, List<int>> Programs { get; private set; }
	public static Dictionary<int, ShaderType> Shaders { get; private set; }
	public static Dictionary<int, string> ShaderSources { get; private set; }
	public static Dictionary<int, byte[]> Buffers { get; private set; }
	public static Dictionary<BufferTarget, int> BoundBuffers { get; private set; }
	// Size -1: the whole buffer (BindBufferBase).
	public static Dictionary<(BufferRangeTarget Target, int Index), (int Buffer, long Offset, long Size)> IndexedBuffers { get; private set; }
	public static Dictionary<int, GLTexture> Textures { get; private set; }
	public static Dictionary<(int Unit, TextureTarget Target), int> BoundTextures { get; private set; }
	public static Dictionary<int, int> ImageUnits { get; private set; }
	public static Dictionary<int, Dictionary<FramebufferAttachment, int>> Framebuffers { get; private set; }
	public static HashSet<int> VertexArrays { get; private set; }
	public static HashSet<IntPtr> Syncs { get; private set; }
	public static List<GLCall> Calls { get; private set; }

	static GLDevice() => Reset();

	public static void Reset()
	{
		LastId = DrawFramebuffer = ReadFramebuffer = CurrentProgram = ActiveUnit = VertexArray = 0;
		BlendSrc = BlendingFactor.One;
		BlendDst = BlendingFactor.Zero;
		DepthFunc = DepthFunction.Less;
		CullFace = CullFaceMode.Back;
		DepthMask = true;
		ColorMask = [true, true, true, true];
		Viewport = new int[4];
		BlendColor = new float[4];
		ClearColor = new float[4];
		Enabled = [];
		DebugGroups = [];
		Uniforms = [];
		UniformLocations = [];
		UniformBlocks = [];
		UniformBlockBindings = [];
		Programs = [];
		Shaders = [];
		ShaderSources = [];
		Buffers = [];
		BoundBuffers = [];
		IndexedBuffers = [];
		Textures = [];
		BoundTextures = [];
		ImageUnits = [];
		Framebuffers = [];
		VertexArrays = [];
		Syncs = [];
		Calls = [];
	}

	/// <summary>The value last set for the named uniform of the program (a scalar or an array), or null.</summary>
	public static object GetUniform(int program, string name) =>
		UniformLocations.TryGetValue(program, out var names) && names.TryGetValue(name, out int location)
		&& Uniforms.TryGetValue((program, location), out object value) ? value : null;

	internal static int NewId() => Interlocked.Increment(ref LastId);

	// Locations and block indices are handed out per program in the order names are asked for.
	internal static int Assign(Dictionary<int, Dictionary<string, int>> map, int program, string name)
	{
		if (!map.TryGetValue(program, out var names)) map[program] = names = [];
		if (!names.TryGetValue(name, out int index)) names[name] = index = names.Count;
		return index;
	}

	internal static void Record(string name, params object[] args) => Calls.Add(new(name, CurrentProgram, DrawFramebuffer, args));
}

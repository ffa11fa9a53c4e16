// Stand-in for the game's client API (Vintagestory.API.Client): the interfaces a client mod gets, and the render/shader/input types they pass.
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public interface ICoreClientAPI
{
    IClientEventAPI Event { get; }
    IModLoader ModLoader { get; }
    ILogger Logger { get; }
    IClientWorldAccessor World { get; }
    IShaderAPI Shader { get; }
    IRenderAPI Render { get; }
    ISettings Settings { get; }
    IAssetManager Assets { get; }
    IInputAPI Input { get; }
    /// <summary>Reads ModConfig/filename; default(T) when the file is missing, throws when it can't be parsed.</summary>
    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T jsonSerializeableData, string filename);
}

public interface IClientWorldAccessor
{
    IGameCalendar Calendar { get; }
}

public delegate void MouseEventDelegate(MouseEvent e);
public delegate void KeyEventDelegate(KeyEvent e);
public enum EnumMouseButton { Left, Middle, Right, None }

public class MouseEvent(int x, int y, EnumMouseButton button = EnumMouseButton.None)
{
    public int X => x;
    public int Y => y;
    public EnumMouseButton Button => button;
    public bool Handled { get; set; }
}

public class KeyEvent(GlKeys key)
{
    public int KeyCode => (int)key;
    public bool Handled { get; set; }
}

public interface IClientEventAPI
{
    void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
    void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    /// <summary>Raised after the game has reloaded its shader programs.</summary>
    event ActionBoolReturn ReloadShader;
    event MouseEventDelegate MouseMove, MouseDown, MouseUp;
    event KeyEventDelegate KeyDown, KeyUp;
}

public interface IShaderAPI
{
    /// <summary>Loads shaders/name.vsh and .fsh of the program's AssetDomain; the caller compiles.</summary>
    bool RegisterFileShaderProgram(string name, IShaderProgram program);
    bool ReloadShaders();
}

public enum EnumFrameBuffer { Primary, Transparent, ShadowmapFar }

public interface IRenderAPI
{
    List<FrameBufferRef> FrameBuffers { get; }
    /// <summary>Set binds the framebuffer (null: the screen) and sets the viewport to its size.</summary>
    FrameBufferRef FrameBuffer { get; set; }
    int FrameWidth { get; }
    int FrameHeight { get; }
    float[] CurrentProjectionMatrix { get; }
    float[] CameraMatrixOriginf { get; }
    DefaultShaderUniforms ShaderUniforms { get; }
    MeshRef UploadMesh(MeshData data);
    void RenderMesh(MeshRef mesh);
    void DeleteMesh(MeshRef mesh);
}

/// <summary>The values the game sends to every program that includes fogandlight.</summary>
public class DefaultShaderUniforms
{
    public Vec3f SunPosition3D { get; set; } = new(0.3f, 0.9f, 0.3f);
    public Vec4f FogColor { get; set; } = new(0.7f, 0.8f, 0.9f, 1f);
    public Vec3f AmbientColor { get; set; } = new(0.6f, 0.6f, 0.7f);
    public float ShadowIntensity { get; set; } = 0.7f;
    public float FogDensity { get; set; } = 0.002f;
    public float FogMin { get; set; }
    public float[] ToShadowMapSpaceMatrixNear { get; set; } = Mat4f.Create();
    public float[] ToShadowMapSpaceMatrixFar { get; set; } = Mat4f.Create();
    public Vec3f SunColor { get; set; } = new(1f, 0.95f, 0.85f);
    public float DayLight { get; set; } = 1f;
    public Vec4f WaterMurkColor { get; set; } = new(0.2f, 0.4f, 0.5f, 0.3f);
    public float CameraUnderwater { get; set; }
    public float Rainfall { get; set; }
    /// <summary>Seconds since the game started.</summary>
    public float TimeCounter { get; set; }
}

public delegate void OnSettingsChanged<T>(T newValue);

public interface ISettings
{
    ISettingsClass<int> Int { get; }
}

public interface ISettingsClass<T>
{
    T Get(string key, T defaultValue = default);
    /// <summary>Stores the value and calls the key's watchers when it changed.</summary>
    void Set(string key, T value);
    void AddWatcher(string key, OnSettingsChanged<T> handler);
    bool RemoveWatcher(string key, OnSettingsChanged<T> handler);
}

public enum HotkeyType { GUIOrOtherControls, MovementControls, CharacterControls, HelpAndOverlays, DevTool }

public enum GlKeys
{
    Unknown, ShiftLeft, ShiftRight, ControlLeft, ControlRight, AltLeft, AltRight,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Up, Down, Left, Right, Enter, Escape, Space, Tab, BackSpace, Insert, Delete, PageUp, PageDown, Home, End,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Number0, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
}

public class KeyCombination
{
    public int KeyCode;
}

public interface IInputAPI
{
    void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type);
    void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
}

public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, AfterBlit, Ortho, AfterFinalComposition, Done }

public interface IRenderer : IDisposable
{
    /// <summary>Lower runs first within a stage.</summary>
    double RenderOrder { get; }
    int RenderRange { get; }
    void OnRenderFrame(float deltaTime, EnumRenderStage stage);
}

public enum EnumShaderType { FragmentShader, VertexShader, ComputeShader }

public interface IShader
{
    string Code { get; set; }
    /// <summary>Inserted after the #version line when compiling.</summary>
    string PrefixCode { get; set; }
}

public interface IShaderProgram
{
    IShader FragmentShader { get; }
    IShader VertexShader { get; }
    string PassName { get; }
    bool Compile();
    void Use();
    void Stop();
    void UniformMatrix(string uniformName, float[] matrix);
}

/// <summary>A uniform buffer the game binds to programs.</summary>
public abstract class UBORef
{
    public int Handle;
    public int Size { get; set; }
    public abstract void Bind();
    public abstract void Unbind();
    public abstract void Update<T>(T data);
    public abstract void Update<T>(T data, int offset, int size);
    public abstract void Update(object data, int offset, int size);
    public void Dispose() => GL.DeleteBuffers(1, [Handle]);
}

public class FrameBufferRef
{
    public int FboId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int[] ColorTextureIds { get; set; } = [];
    public int DepthTextureId { get; set; }
}

/// <summary>Vertex positions, 3 floats each, drawn as triangles.</summary>
public class MeshData
{
    public float[] xyz;
    public int VerticesCount => xyz.Length / 3;
}

public class MeshRef
{
    public int VboId;
    public int VerticesCount;
}

public static class CubeMeshUtil
{
    /// <summary>A cube from -1 to 1, as twelve triangles seen from inside.</summary>
    public static MeshData GetCube()
    {
        float[] c = [-1, -1, -1, 1, -1, -1, 1, 1, -1, -1, 1, -1, -1, -1, 1, 1, -1, 1, 1, 1, 1, -1, 1, 1];
        int[] faces = [0, 1, 2, 0, 2, 3, 5, 4, 7, 5, 7, 6, 4, 0, 3, 4, 3, 7, 1, 5, 6, 1, 6, 2, 3, 2, 6, 3, 6, 7, 4, 5, 1, 4, 1, 0];
        return new() { xyz = faces.SelectMany(i => c[(i * 3)..(i * 3 + 3)]).ToArray() };
    }
}

public static class QuadMeshUtil
{
    /// <summary>A screen quad from -1 to 1 in x and y, as two triangles.</summary>
    public static MeshData GetQuad() => new() { xyz = [-1, -1, 0, 1, -1, 0, 1, 1, 0, -1, -1, 0, 1, 1, 0, -1, 1, 0] };
}

public enum EnumCameraMode { FirstPerson, ThirdPerson, Overhead }

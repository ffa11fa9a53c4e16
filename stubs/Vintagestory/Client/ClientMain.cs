// Stand-in for the game client (Vintagestory.Client.NoObf.ClientMain) and its API object; it is also the host that the example and the tests drive.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace Vintagestory.Client.NoObf;

public class ClientPlayer
{
    public EnumCameraMode CameraMode { get; set; } = EnumCameraMode.FirstPerson;
}

public class PlayerCamera
{
    public Vec3d forwardVec { get; set; } = new(0, -0.2, -0.98);
    /// <summary>Distance behind the player in third person.</summary>
    public float Tppcameradistance { get; set; } = 3;
    /// <summary>Vertical field of view, radians.</summary>
    public float Fov { get; set; } = float.DegreesToRadians(70);
}

public class GameSettings : ISettings
{
    public ISettingsClass<int> Int { get; } = new SettingsClass<int>(new() { ["viewDistance"] = 256, ["fieldOfView"] = 70, ["shadowMapQuality"] = 1 });
}

class SettingsClass<T>(Dictionary<string, T> values) : ISettingsClass<T>
{
    readonly Dictionary<string, List<OnSettingsChanged<T>>> watchers = [];

    public T Get(string key, T defaultValue = default) => values.GetValueOrDefault(key, defaultValue);

    public void Set(string key, T value)
    {
        if (values.TryGetValue(key, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        values[key] = value;
        foreach (OnSettingsChanged<T> handler in watchers.GetValueOrDefault(key, []).ToList()) handler(value);
    }

    public void AddWatcher(string key, OnSettingsChanged<T> handler) => (watchers.TryGetValue(key, out var list) ? list : watchers[key] = []).Add(handler);
    public bool RemoveWatcher(string key, OnSettingsChanged<T> handler) => watchers.TryGetValue(key, out var list) && list.Remove(handler);
}

/// <summary>One of the game's own draws, run among the mods' renderers.</summary>
class GameRenderer(double renderOrder, Action<float> render) : IRenderer
{
    public double RenderOrder => renderOrder;
    public int RenderRange => 9999;
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => render(deltaTime);
    public void Dispose() { }
}

/// <summary>What a mod's StartClientSide gets; the client fills and drives it.</summary>
public class ClientCoreAPI(ClientMain game) : ICoreClientAPI, IClientEventAPI, IShaderAPI, IRenderAPI, IInputAPI, IModLoader
{
    static readonly JsonSerializerOptions configJson = new() { IncludeFields = true, WriteIndented = true };
    readonly Dictionary<EnumRenderStage, List<IRenderer>> renderers = Enum.GetValues<EnumRenderStage>().ToDictionary(stage => stage, _ => new List<IRenderer>());
    readonly Dictionary<string, (GlKeys Key, ActionConsumable<KeyCombination> Handler)> hotkeys = [];
    readonly List<ShaderProgram> fileShaderPrograms = [];
    FrameBufferRef frameBuffer;

    IClientEventAPI ICoreClientAPI.Event => this;
    IModLoader ICoreClientAPI.ModLoader => this;
    ILogger ICoreClientAPI.Logger => game.Logger;
    IClientWorldAccessor ICoreClientAPI.World => game;
    IShaderAPI ICoreClientAPI.Shader => this;
    IRenderAPI ICoreClientAPI.Render => this;
    ISettings ICoreClientAPI.Settings => game.Settings;
    IAssetManager ICoreClientAPI.Assets => game.Platform.AssetManager;
    IInputAPI ICoreClientAPI.Input => this;

    string ConfigPath(string filename) => Path.Combine(game.DataPath, "ModConfig", filename);

    public T LoadModConfig<T>(string filename) =>
        File.Exists(ConfigPath(filename)) ? JsonSerializer.Deserialize<T>(File.ReadAllText(ConfigPath(filename)), configJson) : default;

    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(filename)));
        File.WriteAllText(ConfigPath(filename), JsonSerializer.Serialize(jsonSerializeableData, configJson));
    }

    // Events
    public event ActionBoolReturn ReloadShader;
    public event MouseEventDelegate MouseMove, MouseDown, MouseUp;
    public event KeyEventDelegate KeyDown, KeyUp;

    public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => renderers[renderStage].Add(renderer);
    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => renderers[renderStage].Remove(renderer);
    public IReadOnlyList<IRenderer> Renderers(EnumRenderStage renderStage) => renderers[renderStage];

    /// <summary>Runs the stage's renderers by RenderOrder (ties in registration order); they may
    /// register and unregister meanwhile.</summary>
    internal void RenderStage(EnumRenderStage stage, float deltaTime)
    {
        foreach (IRenderer renderer in renderers[stage].OrderBy(r => r.RenderOrder).ToList()) renderer.OnRenderFrame(deltaTime, stage);
    }

    internal void OnMouseMove(MouseEvent e) => MouseMove?.Invoke(e);
    internal void OnMouseDown(MouseEvent e) => MouseDown?.Invoke(e);
    internal void OnMouseUp(MouseEvent e) => MouseUp?.Invoke(e);

    /// <summary>Key down to the KeyDown handlers, then, unless one handled it, to the key's hotkey
    /// handlers until one returns true; then key up.</summary>
    internal bool OnKeyPress(GlKeys key)
    {
        var e = new KeyEvent(key);
        KeyDown?.Invoke(e);
        foreach (var hotkey in hotkeys.Values.ToList())
        {
            if (e.Handled) break;
            // The KeyCombination carries only the key code, and every hotkey on that key is tried.
            // The game also matches the Alt, Ctrl and Shift state of a combination.
            if (hotkey.Key == key && hotkey.Handler != null) e.Handled = hotkey.Handler(new KeyCombination { KeyCode = (int)key });
        }
        KeyUp?.Invoke(new KeyEvent(key));
        return e.Handled;
    }

    internal void Clear()
    {
        foreach (var list in renderers.Values) list.Clear();
        hotkeys.Clear();
        fileShaderPrograms.Clear();
        ReloadShader = null;
        MouseMove = MouseDown = MouseUp = null;
        KeyDown = KeyUp = null;
    }

    // Input
    public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type) => hotkeys[hotkeyCode] = (key, null);
    public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => hotkeys[hotkeyCode] = (hotkeys[hotkeyCode].Key, handler);

    // Shaders
    public bool RegisterFileShaderProgram(string name, IShaderProgram program)
    {
        var shaderProgram = (ShaderProgram)program;
        shaderProgram.PassName = name;
        fileShaderPrograms.Add(shaderProgram);
        return ShaderRegistry.LoadShaderProgram(shaderProgram);
    }

    /// <summary>Reloads and compiles the game's programs and the registered file programs, then raises ReloadShader.</summary>
    public bool ReloadShaders()
    {
        bool ok = game.LoadGameShaders();
        fileShaderPrograms.RemoveAll(program => program.Disposed);
        foreach (ShaderProgram program in fileShaderPrograms.ToList()) ok &= ShaderRegistry.LoadShaderProgram(program) && program.Compile();
        foreach (ActionBoolReturn handler in ReloadShader?.GetInvocationList() ?? []) ok &= handler();
        return ok;
    }

    // Render
    public List<FrameBufferRef> FrameBuffers => game.platform.FrameBuffers;
    public int FrameWidth => game.platform.WindowWidth;
    public int FrameHeight => game.platform.WindowHeight;
    public float[] CurrentProjectionMatrix => game.CurrentProjectionMatrix;
    public float[] CameraMatrixOriginf => game.CameraMatrixOriginf;
    public DefaultShaderUniforms ShaderUniforms => game.ShaderUniforms;

    public FrameBufferRef FrameBuffer
    {
        get => frameBuffer;
        set
        {
            frameBuffer = value;
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, value?.FboId ?? 0);
            GL.Viewport(0, 0, value?.Width ?? FrameWidth, value?.Height ?? FrameHeight);
        }
    }

    public MeshRef UploadMesh(MeshData data)
    {
        GL.CreateBuffers(1, out int vbo);
        GCHandle pinned = GCHandle.Alloc(data.xyz, GCHandleType.Pinned);
        // Only the xyz positions go into a single buffer here. The game's UploadMesh also uploads
        // the mesh's other vertex data and its indices.
        GL.NamedBufferStorage(vbo, data.xyz.Length * sizeof(float), pinned.AddrOfPinnedObject(), BufferStorageFlags.None);
        pinned.Free();
        return new MeshRef { VboId = vbo, VerticesCount = data.VerticesCount };
    }

    public void RenderMesh(MeshRef mesh)
    {
        GL.BindBuffer(BufferTarget.ArrayBuffer, mesh.VboId);
        // Draws the vertices in order as plain triangles without indices, whereas the game draws
        // its meshes indexed.
        GL.DrawArrays(PrimitiveType.Triangles, 0, mesh.VerticesCount);
    }

    public void DeleteMesh(MeshRef mesh) { if (mesh != null) GL.DeleteBuffers(1, [mesh.VboId]); }

    // Mod loader
    public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
        (T)game.Mods.SelectMany(mod => mod.Systems).FirstOrDefault(system => withInheritance ? system is T : system.GetType() == typeof(T));

    public bool IsModSystemEnabled(string fullName) =>
        game.Mods.SelectMany(mod => mod.Systems).Any(system => string.Equals(system.GetType().FullName, fullName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The game client and the host: loads mods, shaders and chunks, renders frames, takes input.</summary>
public class ClientMain : IClientWorldAccessor, IDisposable
{
    static readonly string[] gamePrograms = ["standard", "particlescube", "chunkopaque", "chunkliquid", "chunktransparent", "chunktopsoil", "entityanimated", "instanced", "nightsky", "celestialobject"];

    internal readonly ClientPlatformWindows platform;
    readonly ClientCoreAPI api;
    readonly ChunkTesselator tesselator;
    readonly ChunkRenderer chunkRenderer;
    int mouseX, mouseY;

    /// <summary>dataPath holds ModConfig/; default a new temp folder. Game assets come from assets/game/ beside this assembly.</summary>
    public ClientMain(string dataPath = null)
    {
        DataPath = dataPath ?? Directory.CreateTempSubdirectory("vsclient").FullName;
        var assets = new AssetManager();
        assets.Origins.Add(Path.Combine(AppContext.BaseDirectory, "assets"));
        platform = new ClientPlatformWindows(assets, Logger);
        ScreenManager.Platform = platform;
        ShaderProgramBase.shaderUniforms = ShaderUniforms;
        // The block list is fixed to these six, each with an id equal to its index. The game
        // builds its list from the loaded assets.
        Blocks = new BlockList([
            new() { BlockId = 0, Code = "air", DrawType = EnumDrawType.Empty },
            new() { BlockId = 1, Code = "rock", DrawType = EnumDrawType.Cube, AllSidesOpaque = true },
            new() { BlockId = 2, Code = "soil", DrawType = EnumDrawType.Cube, AllSidesOpaque = true },
            new() { BlockId = 3, Code = "water", DrawType = EnumDrawType.Liquid },
            new() { BlockId = 4, Code = "glass", DrawType = EnumDrawType.Transparent },
            new() { BlockId = 5, Code = "tallgrass", DrawType = EnumDrawType.Cross },
        ]);
        WorldMap = new ClientWorldMap(16, 8, 16);
        api = new ClientCoreAPI(this);
        tesselator = new ChunkTesselator(this);
        chunkRenderer = new ChunkRenderer(this);
        Settings.Int.AddWatcher("shadowMapQuality", _ => api.ReloadShaders());
    }

    public string DataPath { get; }
    public ICoreClientAPI Api => api;
    public GameLogger Logger { get; } = new();
    public ClientPlatformAbstract Platform => platform;
    public GameSettings Settings { get; } = new();
    public List<Mod> Mods { get; } = [];
    /// <summary>The game's programs by pass name, once LoadGameShaders ran.</summary>
    public Dictionary<string, ShaderProgram> ShaderPrograms { get; } = [];
    public IList<Block> Blocks { get; }
    public ClientWorldMap WorldMap { get; }
    public EntityPlayer EntityPlayer { get; } = new();
    public ClientPlayer Player { get; } = new();
    public PlayerCamera MainCamera { get; } = new();
    public GameCalendar Calendar { get; } = new();
    IGameCalendar IClientWorldAccessor.Calendar => Calendar;
    public bool IsPaused { get; set; }
    public DefaultShaderUniforms ShaderUniforms { get; } = new();
    /// <summary>Recomputed from MainCamera and the window at the start of each frame.</summary>
    public float[] CurrentProjectionMatrix { get; } = Mat4f.Create();
    public float[] CameraMatrixOriginf { get; } = Mat4f.Create();
    public List<string> ChatMessages { get; } = [];

    public void SendMessageToClient(string message) => ChatMessages.Add(message);

    /// <summary>A mod folder: modinfo.json, its dlls (an assembly already loaded under the same name is
    /// reused; one another mod claimed or that can't load is skipped) and assets/.</summary>
    public void AddMod(string modFolder)
    {
        var info = JsonSerializer.Deserialize<ModInfo>(File.ReadAllText(Path.Combine(modFolder, "modinfo.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (info.Side == EnumAppSide.Server) return;
        var mod = new Mod(info, Logger);
        platform.AssetManager.Origins.Add(Path.Combine(modFolder, "assets"));
        foreach (string file in Directory.GetFiles(modFolder, "*.dll"))
        {
            Assembly assembly;
            try
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
            }
            catch (Exception e) when (e is BadImageFormatException or FileLoadException)
            {
                continue;
            }
            AddSystems(mod, assembly);
        }
        Mods.Add(mod);
    }

    /// <summary>A mod whose code is an already loaded assembly; its assets are looked up beside this one.</summary>
    public void AddMod(ModInfo info, Assembly assembly)
    {
        var mod = new Mod(info, Logger);
        AddSystems(mod, assembly);
        Mods.Add(mod);
    }

    void AddSystems(Mod mod, Assembly assembly)
    {
        if (Mods.Any(other => other.Systems.Any(system => system.GetType().Assembly == assembly))) return;
        foreach (Type type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(ModSystem)) && !type.IsAbstract))
        {
            var system = (ModSystem)Activator.CreateInstance(type);
            system.Mod = mod;
            mod.Systems.Add(system);
        }
    }

    /// <summary>Builds the framebuffers, reads the game's shader includes, starts every mod system in order of AddMod.</summary>
    public void Start()
    {
        platform.RebuildFrameBuffers();
        ShaderRegistry.LoadIncludes(platform.AssetManager);
        foreach (ModSystem system in Mods.SelectMany(mod => mod.Systems)) system.StartClientSide(api);
    }

    /// <summary>Loads (first time) or reloads the game's programs: files, includes, then compile.</summary>
    public bool LoadGameShaders()
    {
        if (ShaderPrograms.Count == 0)
        {
            api.RegisterRenderer(new GameRenderer(0.37, chunkRenderer.RenderOpaque), EnumRenderStage.Opaque);
            api.RegisterRenderer(new GameRenderer(0.37, chunkRenderer.RenderOIT), EnumRenderStage.OIT);
        }
        ShaderRegistry.prefixCode = "#define SHADOWQUALITY " + Settings.Int.Get("shadowMapQuality") + "\r\n";
        bool ok = true;
        foreach (string pass in gamePrograms)
        {
            if (!ShaderPrograms.TryGetValue(pass, out ShaderProgram program))
                ShaderPrograms[pass] = program = pass == "chunkliquid" ? new ShaderProgramChunkliquid { PassName = pass } : new ShaderProgram { PassName = pass };
            ok &= ShaderRegistry.LoadShaderProgram(program) && program.Compile();
        }
        return ok;
    }

    /// <summary>Puts a block (id into Blocks) at world block coordinates; the chunks it touches need tesselating.</summary>
    public void SetBlock(int x, int y, int z, int blockId)
    {
        ClientChunk chunk = WorldMap.GetOrCreateChunk(x >> 5, y >> 5, z >> 5);
        chunk.Data.Blocks[(x & 31) + 32 * (y & 31) + 1024 * (z & 31)] = blockId;
        chunk.Empty &= blockId == 0;
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                    WorldMap.GetChunk((x + dx) >> 5, (y + dy) >> 5, (z + dz) >> 5)?.Dirty = true;
    }

    public void TesselateChunks()
    {
        foreach (var (_, chunk) in WorldMap.LoadedChunks().Where(loaded => loaded.Chunk.Dirty))
        {
            tesselator.Tesselate(chunk);
            chunk.Dirty = false;
        }
    }

    /// <summary>Every stage in order: the scene into the Primary framebuffer, Ortho and after to the screen.</summary>
    public void RenderFrame(float deltaTime)
    {
        ShaderUniforms.TimeCounter += deltaTime;
        float[] forward = [(float)MainCamera.forwardVec.X, (float)MainCamera.forwardVec.Y, (float)MainCamera.forwardVec.Z];
        Mat4f.Perspective(CurrentProjectionMatrix, MainCamera.Fov, platform.WindowWidth / (float)platform.WindowHeight, 0.1f, 3000);
        Mat4f.LookAt(CameraMatrixOriginf, [0, 0, 0], forward, [0, 1, 0]);
        foreach (EnumRenderStage stage in Enum.GetValues<EnumRenderStage>())
        {
            if (stage == EnumRenderStage.Opaque)
            {
                api.FrameBuffer = platform.FrameBuffers[(int)EnumFrameBuffer.Primary];
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            }
            if (stage == EnumRenderStage.Ortho) api.FrameBuffer = null;
            api.RenderStage(stage, deltaTime);
        }
    }

    public void Resize(int width, int height)
    {
        platform.WindowWidth = width;
        platform.WindowHeight = height;
        platform.RebuildFrameBuffers();
    }

    public void MouseMove(int x, int y)
    {
        (mouseX, mouseY) = (x, y);
        api.OnMouseMove(new MouseEvent(x, y));
    }

    public void MouseDown(EnumMouseButton button) => api.OnMouseDown(new MouseEvent(mouseX, mouseY, button));
    public void MouseUp(EnumMouseButton button) => api.OnMouseUp(new MouseEvent(mouseX, mouseY, button));

    /// <summary>Presses and releases a key; true when a KeyDown handler or a hotkey handled it.</summary>
    public bool PressKey(GlKeys key) => api.OnKeyPress(key);

    /// <summary>Disposes the mod systems (last added first), then unregisters everything and frees the game's GL objects.</summary>
    public void Dispose()
    {
        foreach (ModSystem system in Mods.SelectMany(mod => mod.Systems).Reverse()) system.Dispose();
        api.Clear();
        foreach (ShaderProgram program in ShaderPrograms.Values) program.Dispose();
        ShaderPrograms.Clear();
        foreach (FrameBufferRef frameBuffer in platform.FrameBuffers) platform.DisposeFrameBuffer(frameBuffer);
        platform.FrameBuffers.Clear();
    }
}

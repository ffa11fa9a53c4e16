// Stand-in for the game's shader classes (Vintagestory.Client.NoObf): programs, shaders, the registry that loads them from assets.
using System.Text.RegularExpressions;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf;

public abstract class ShaderProgramBase : IShaderProgram
{
    public static ShaderProgramBase CurrentShaderProgram { get; private set; }
    /// <summary>The game's per-frame values for fogandlight; set by the client.</summary>
    public static DefaultShaderUniforms shaderUniforms;

    public int ProgramId { get; set; }
    public string PassName { get; set; }
    public string AssetDomain { get; set; } = "game";
    public bool LoadError { get; set; }
    public bool Disposed { get; private set; }
    public Shader VertexShader { get; set; }
    public Shader FragmentShader { get; set; }
    public Shader GeometryShader { get; set; }
    IShader IShaderProgram.VertexShader => VertexShader;
    IShader IShaderProgram.FragmentShader => FragmentShader;

    public Dictionary<string, int> uniformLocations = [];
    /// <summary>Lower-case names of the include files expanded into this program's shaders.</summary>
    public HashSet<string> includes = [];
    public Dictionary<string, UBORef> ubos = [];

    public abstract bool Compile();

    public void Use()
    {
        GL.UseProgram(ProgramId);
        CurrentShaderProgram = this;
        foreach (UBORef ubo in ubos.Values) ubo.Bind();
        if (includes.Contains("fogandlight.fsh"))
        {
            DefaultShaderUniforms u = shaderUniforms;
            Uniform("rgbaFogIn", u.FogColor);
            Uniform("rgbaAmbientIn", u.AmbientColor);
            Uniform("shadowIntensity", u.ShadowIntensity);
            // The vertex half computes fog amount and shadow-map coordinates.
            if (includes.Contains("fogandlight.vsh"))
            {
                Uniform("fogDensityIn", u.FogDensity);
                Uniform("fogMinIn", u.FogMin);
                UniformMatrix("toShadowMapSpaceMatrixNear", u.ToShadowMapSpaceMatrixNear);
                UniformMatrix("toShadowMapSpaceMatrixFar", u.ToShadowMapSpaceMatrixFar);
            }
        }
    }

    public void Stop()
    {
        GL.UseProgram(0);
        CurrentShaderProgram = null;
    }

    public bool HasUniform(string uniformName) => uniformLocations.ContainsKey(uniformName);

    // A name the compiled sources don't declare throws KeyNotFoundException.
    public void Uniform(string uniformName, int value) => GL.Uniform1(uniformLocations[uniformName], value);
    public void Uniform(string uniformName, float value) => GL.Uniform1(uniformLocations[uniformName], value);
    public void Uniform(string uniformName, Vec2f value) => GL.Uniform2(uniformLocations[uniformName], value.X, value.Y);
    public void Uniform(string uniformName, Vec3f value) => GL.Uniform3(uniformLocations[uniformName], value.X, value.Y, value.Z);
    public void Uniform(string uniformName, Vec3i value) => GL.Uniform3(uniformLocations[uniformName], value.X, value.Y, value.Z);
    public void Uniform(string uniformName, Vec4f value) => GL.Uniform4(uniformLocations[uniformName], value.X, value.Y, value.Z, value.W);
    public void UniformMatrix(string uniformName, float[] matrix) => GL.UniformMatrix4(uniformLocations[uniformName], 1, false, matrix);
    public void UniformMatrices(string uniformName, int count, float[] matrix) => GL.UniformMatrix4(uniformLocations[uniformName], count, false, matrix);

    public void Dispose()
    {
        GL.DeleteProgram(ProgramId);
        foreach (Shader shader in new[] { VertexShader, FragmentShader, GeometryShader })
            if (shader != null) GL.DeleteShader(shader.ShaderId);
        Disposed = true;
    }
}

public class ShaderProgram : ShaderProgramBase
{
    public Dictionary<int, string> attributes = [];

    /// <summary>Compiles the shaders, links them and looks up every uniform their sources declare.</summary>
    public override bool Compile()
    {
        bool ok = true;
        HashSet<string> uniformNames = [];
        if (ProgramId != 0) GL.DeleteProgram(ProgramId);
        ProgramId = GL.CreateProgram();
        foreach (Shader shader in new[] { VertexShader, FragmentShader, GeometryShader })
        {
            if (shader == null) continue;
            ok &= shader.Compile();
            collectUniformNames(shader.Code, uniformNames);
            GL.AttachShader(ProgramId, shader.ShaderId);
        }
        foreach (var (index, name) in attributes) GL.BindAttribLocation(ProgramId, index, name);
        GL.LinkProgram(ProgramId);
        int[] status = new int[1];
        GL.GetProgram(ProgramId, GetProgramParameterName.LinkStatus, status);
        if (status[0] != 1)
        {
            ScreenManager.Platform.Logger.Error("Link error in shader program for pass " + PassName + ": " + GL.GetProgramInfoLog(ProgramId).TrimEnd());
            ok = false;
        }
        uniformLocations.Clear();
        foreach (string name in uniformNames) uniformLocations[name] = GL.GetUniformLocation(ProgramId, name);
        return ok;
    }

    private void collectUniformNames(string code, HashSet<string> list)
    {
        foreach (Match match in Regex.Matches(code, @"(\s|\r\n)uniform\s*(?<type>float|int|ivec2|ivec3|ivec4|vec2|vec3|vec4|sampler2DShadow|sampler2D|samplerCube|mat3|mat4x3|mat4)\s*(\[[\d\w]+\])?\s*(?<var>[\d\w]+)"))
            list.Add(match.Groups["var"].Value);
    }
}

public class ShaderProgramChunkliquid : ShaderProgram
{
    /// <summary>Seconds since start; animates the still-water ripples.</summary>
    public float WaterStillCounter { set => Uniform("waterStillCounter", value); }
}

public class Shader : IShader
{
    public ShaderType shaderType;
    EnumShaderType type;

    public Shader(EnumShaderType type, string code, string filename)
    {
        Type = type;
        Code = code;
        Filename = filename;
    }

    public EnumShaderType Type
    {
        get => type;
        set
        {
            type = value;
            // In this stub, every shader type except vertex and fragment, geometry included,
            // becomes a compute shader, whereas the game compiles a geometry shader as an OpenGL
            // geometry shader.
            shaderType = value switch
            {
                EnumShaderType.VertexShader => ShaderType.VertexShader,
                EnumShaderType.FragmentShader => ShaderType.FragmentShader,
                _ => ShaderType.ComputeShader,
            };
        }
    }
    public string Code { get; set; }
    public string PrefixCode { get; set; } = "";
    public string Filename { get; }
    public int ShaderId { get; set; }

    /// <summary>Compiles Code with PrefixCode inserted after the #version line; logs failures.</summary>
    internal bool Compile()
    {
        if (ShaderId != 0) GL.DeleteShader(ShaderId);
        ShaderId = GL.CreateShader(shaderType);
        int at = Code.IndexOf('\n', Math.Max(0, Code.IndexOf("#version", StringComparison.Ordinal))) + 1;
        GL.ShaderSource(ShaderId, Code.Insert(at, PrefixCode));
        GL.CompileShader(ShaderId);
        int[] status = new int[1];
        GL.GetShader(ShaderId, ShaderParameter.CompileStatus, status);
        if (status[0] == 1) return true;
        ScreenManager.Platform.Logger.Error("Shader compile error in " + Filename + ": " + GL.GetShaderInfoLog(ShaderId).TrimEnd());
        return false;
    }
}

public static class ShaderRegistry
{
    /// <summary>Include file name (lower case) to its text; mods add their own.</summary>
    static Dictionary<string, string> includes = [];
    /// <summary>The game's defines, given to every shader it loads.</summary>
    internal static string prefixCode = "";

    internal static void LoadIncludes(AssetManager assets)
    {
        includes.Clear();
        foreach (IAsset asset in assets.GetManyInCategory("shaderincludes", "", "game")) includes[asset.Name] = asset.ToText();
    }

    /// <summary>Reads shaders/PassName.vsh and .fsh of the program's AssetDomain with their #include lines
    /// expanded; LoadError when one is missing. The caller compiles.</summary>
    public static bool LoadShaderProgram(ShaderProgram program)
    {
        program.includes.Clear();
        program.VertexShader = LoadShader(program, EnumShaderType.VertexShader, ".vsh");
        program.FragmentShader = LoadShader(program, EnumShaderType.FragmentShader, ".fsh");
        program.LoadError = program.VertexShader == null || program.FragmentShader == null;
        return !program.LoadError;
    }

    static Shader LoadShader(ShaderProgram program, EnumShaderType type, string extension)
    {
        var location = new AssetLocation(program.AssetDomain, "shaders/" + program.PassName + extension);
        IAsset asset = ScreenManager.Platform.AssetManager.TryGet_BaseAssets(location);
        if (asset == null)
        {
            ScreenManager.Platform.Logger.Error("Shader file " + location + " not found");
            return null;
        }
        string code = Regex.Replace(asset.ToText(), @"^#include\s+(\S+)[ \t\r]*$", match =>
        {
            string name = match.Groups[1].Value.ToLowerInvariant();
            program.includes.Add(name);
            return includes[name];
        }, RegexOptions.Multiline);
        return new Shader(type, code, program.PassName + extension) { PrefixCode = prefixCode };
    }
}

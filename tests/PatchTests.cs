/*
 * Tests the mod's shader patching and its log interceptor on game shader programs. GameProgram
 * starts a new ClientMain for each call and returns one of its loaded programs, so each test
 * patches its own copy of the shader text. The tests check four things: patches and patch groups
 * leave marker lines and refuse a second application; a pattern must match exactly once; Lines and
 * Fetch fill the replacement's placeholders; and compute shader include lines expand. The last
 * test checks that a logged error reaches the interceptor unchanged.
 */
using RenriLia.Patches;
using RenriLia.Programs;
using RenriLia.RenriLia;
using RenriLia.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using Xunit;

namespace RenriLia.Tests;

public class PatchTests
{
    /// <summary>The stand-in game's own programs, loaded without the mod.</summary>
    static ShaderProgram GameProgram(string pass)
    {
        // The using disposes the client when this method returns; afterwards the tests only read
        // and rewrite the returned program's shader Code.
        using var game = new ClientMain();
        game.Start();
        game.LoadGameShaders();
        return game.ShaderPrograms[pass];
    }

    [Fact]
    public void PatchGroupAppliesOnceAndIsMarked()
    {
        var nightsky = GameProgram("nightsky");
        // The first application returns true and writes both the per-patch marker
        // (nightsky_fsh_output) and the group marker (GROUP) into the fragment code.
        Assert.True(ShaderPatcher.PatchShaderProgram(nightsky, WaterEffectsShaderPatches.s_nightskyPatches, "GROUP"));
        var patched = nightsky.FragmentShader.Code;
        Assert.Contains("uniform int outputToSkybox = 0;", patched);
        Assert.Contains("//CSPATCHAPPLIED nightsky_fsh_output", patched);
        Assert.Contains("//CSPATCHGROUPAPPLIED GROUP", patched);

        // The group watermark stops a second application; the patch watermark stops a single patch.
        Assert.False(ShaderPatcher.PatchShaderProgram(nightsky, WaterEffectsShaderPatches.s_nightskyPatches, "GROUP"));
        ShaderPatcher.ApplyShaderPatch(nightsky.FragmentShader, NightSkyPatches.s_nightsky_fsh_uniform);
        // Comparing the whole text proves the single patch left nothing behind, not even a second
        // marker.
        Assert.Equal(patched, nightsky.FragmentShader.Code);
    }

    [Fact]
    public void PatternMustMatchExactlyOnce()
    {
        var shader = GameProgram("nightsky").FragmentShader;
        var none = new ShaderPatch("none", EnumShaderType.FragmentShader, "no such line", "x");
        // The nightsky fragment shader declares several uniforms, so this pattern matches more
        // than once and must be rejected.
        var twice = new ShaderPatch("twice", EnumShaderType.FragmentShader, "uniform", "x");
        Assert.Throws<InvalidPatchException>(() => ShaderPatcher.ApplyShaderPatch(shader, none));
        Assert.Throws<InvalidPatchException>(() => ShaderPatcher.ApplyShaderPatch(shader, twice));
        // A rejected patch must not leave its marker behind, or a later correct attempt would be
        // skipped.
        Assert.DoesNotContain("//CSPATCHAPPLIED twice", shader.Code);
    }

    [Fact]
    public void FetchAndLinesFillThePatch()
    {
        var shader = GameProgram("chunkliquid").VertexShader;
        // Traced through the asserts below: REPLACEWITHLINES becomes the Lines not already in the
        // code ("uniform float added;"), FETCHREPLACE0 becomes group 1 of the first Fetch match
        // ("playerpos"), and REPLACEWITHMATCHED becomes the matched "void main(void)".
        var patch = new ShaderPatch("fetch", EnumShaderType.VertexShader, @"void main\(void\)",
            "REPLACEWITHLINES// uses FETCHREPLACE0\nREPLACEWITHMATCHED",
            Lines: ["uniform vec3 playerpos;", "uniform float added;"], Fetch: [@"uniform vec3 (playerpos);"]);
        ShaderPatcher.ApplyShaderPatch(shader, patch);
        // A line the shader already declares is not inserted again.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(shader.Code, @"uniform vec3 playerpos;"));
        Assert.Contains("uniform float added;\n// uses playerpos\nvoid main(void)", shader.Code);

        // The copy gets a new Watermark so the earlier application's marker can't cause a skip;
        // the failure must then come from a Fetch pattern that matches nothing.
        var missing = patch with { Watermark = "missing", Fetch = ["no such (name)"] };
        Assert.Throws<InvalidPatchException>(() => ShaderPatcher.ApplyShaderPatch(shader, missing));

        // The terrain shadow offset uses the normal under the name the shader gives it.
        var fragNormal = new Shader(EnumShaderType.VertexShader, "out vec3 worldPos;\nout vec3 fragNormal;\nvoid main() {\n    fragNormal = normalv.xyz;\n}\n", "fragnormal.vsh");
        ShaderPatcher.ApplyShaderPatch(fragNormal, TerrainShadowPatches.s_fogandlight_vsh_terrainapply);
        Assert.Contains("vec3 shadowOffset = fragNormal.xyz * normalOffsetScale;", fragNormal.Code);
    }

    [Fact]
    public void ComputeShaderIncludeLinesExpandBareOrFollowedByAComment()
    {
        using var game = TestHost.Start();
        var program = new ShaderProgramCompute();
        // Two include lines are given, the second followed by a // comment; both must be expanded
        // and recorded by their bare file names.
        string code = ShaderProgramCompute.HandleIncludes(program, "#version 430\n#include vsrchunks.glsl\n#include cloudshadowmip.glsl // mip layout\nvoid main() {}\n");
        Assert.DoesNotContain("#include", code);
        Assert.Equal(["vsrchunks.glsl", "cloudshadowmip.glsl"], program.includes);
    }

    [Fact]
    public void TheLogInterceptorKeepsAMessageWithBracesAsItIs()
    {
        using var game = TestHost.Start();
        var interceptor = RenriLiaModSystem.Instance.LogInterceptor;
        // As a shader program arms it before compiling: the next error is kept.
        interceptor.Activate(1, (int)EnumLogType.Error);
        // The braces look like format placeholders; the message must come back exactly as logged.
        game.Logger.Error("0:12: 'main' : no matching overload { vec3 }");
        Assert.Equal("0:12: 'main' : no matching overload { vec3 }", interceptor.LastLoggedMessage);
    }
}

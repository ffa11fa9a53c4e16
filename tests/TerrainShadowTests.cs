/*
 * Exercises the terrain shadow effect end to end through recorded GL calls and uniforms. Once
 * chunks reach the pool, each frame dispatches the culling pass, draws two cascades into layered
 * depth maps, and copies the cascade matrices into the opaque chunk shader's matrix UBO. Further
 * checks follow a cascade count above what is allowed, the extended-cascade switch, a window
 * resize and turning the effect off. A math test feeds ShadowmapProgram many sun and view
 * directions and checks that each view slice fits its cascade's clip box. A last test, skipped
 * without glslangValidator, compiles every mod shader.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using OpenTK.Graphics.OpenGL;
using RenriLia.Programs;
using RenriLia.RenriLia;
using RenriLia.Utils;
using Vintagestory.API.MathTools;
using Xunit;

namespace RenriLia.Tests;

public class TerrainShadowTests
{
    /// <summary>The newest program with a shader whose source holds the text.</summary>
    static int ProgramWith(string text) =>
        GLDevice.Programs.Where(p => p.Value.Any(s => GLDevice.ShaderSources.GetValueOrDefault(s, "").Contains(text))).Max(p => p.Key);

    [Fact]
    public void EachFrameFitsCullsAndDrawsTheCascadesAndFeedsFogAndLight()
    {
        using var game = TestHost.Start();
        // A 64 by 64 patch of single blocks at heights 100 to 104, starting at x 224.
        for (int x = 224; x < 288; x++)
            for (int z = 224; z < 288; z++)
                game.SetBlock(x, 100 + (x + z) % 5, z, 1);
        game.TesselateChunks();
        var pool = RenriLiaModSystem.Instance.MemoryManager.ChunkPool;
        var clock = Stopwatch.StartNew();
        // The chunks reach the pool through the processors' tasks and their uploads through a renderer.
        while (!pool.Any(chunk => chunk?.LoadedLevel >= 0) && clock.Elapsed.TotalSeconds < 20) game.RenderFrame(0.016f);
        game.RenderFrame(0.016f);

        // Found by source text, since the effect creates these programs itself; the shadowmap
        // shader declares four cascade matrices.
        int culling = ProgramWith("#define VSR_TERRAINSHADOWS"), shadowmap = ProgramWith("uniform mat4 cascadeMatrixes[4];");
        var chunkopaque = game.ShaderPrograms["chunkopaque"];
        var ubo = (NamedUBO)chunkopaque.ubos["ShadowmapMatrixes"];
        // Two sun directions, so the checks below hold for more than one light angle.
        foreach (var sun in (Vec3f[])[new(0.3f, 0.9f, 0.3f), new(-0.5f, 0.6f, 0.1f)])
        {
            game.ShaderUniforms.SunPosition3D = sun;
            GLDevice.Calls.Clear();
            game.RenderFrame(0.016f);

            var dispatch = Assert.Single(GLDevice.Calls, c => c.Name == "DispatchCompute" && c.Program == culling);
            Assert.Equal(79, dispatch.Args[0]);
            // The pass reads the pool, which holds the built chunks' records (origin x at offset 0).
            var records = MemoryMarshal.Cast<byte, int>(GLDevice.Buffers[GLDevice.IndexedBuffers[(BufferRangeTarget.ShaderStorageBuffer, 1)].Buffer]);
            Assert.Contains(224, records.ToArray());

            float[] cascades = (float[])GLDevice.GetUniform(shadowmap, "cascadeMatrixes");
            var inUbo = MemoryMarshal.Cast<byte, float>(GLDevice.Buffers[ubo.Handle]).ToArray();
            // Each of the first three UBO matrices must equal ClipToUV times the matching cascade
            // matrix given to the shadowmap program.
            for (int i = 0; i < 3; i++)
            {
                var expected = Mat4f.Mul(new float[16], CSMath.ClipToUV, cascades[(i * 16)..(i * 16 + 16)]);
                Assert.Equal(expected, inUbo[(i * 16)..(i * 16 + 16)]);
            }

            var draws = GLDevice.Calls.Where(c => c.Name == "MultiDrawArraysIndirectCount" && c.Program == shadowmap).ToList();
            // Two cascades by default, each drawn separately; the third argument is a byte offset
            // into the parameter buffer, 0 and then 4, one int per cascade.
            Assert.Equal(2, draws.Count);
            Assert.Equal(new object[] { IntPtr.Zero, new IntPtr(4) }, draws.Select(d => d.Args[2]));
            // Each draw's depth attachment is looked up as a texture: the first is 2048 wide, the
            // second 1024, and both have two layers.
            var maps = draws.Select(d => GLDevice.Textures[GLDevice.Framebuffers[d.Framebuffer][FramebufferAttachment.DepthAttachment]]).ToList();
            Assert.Equal([2048, 1024], maps.Select(m => m.Width));
            Assert.All(maps, m => Assert.Equal(2, m.Depth));

            int fogAndLight = chunkopaque.ProgramId;
            // The opaque chunk program gets the shadow state used for fog and light: the enabled
            // flag, the cascade count, the split edges and the sun direction.
            Assert.Equal(1, GLDevice.GetUniform(fogAndLight, "terrainshadowsEnabled"));
            Assert.Equal(2, GLDevice.GetUniform(fogAndLight, "cascadeCount"));
            float[] edges = (float[])GLDevice.GetUniform(fogAndLight, "splitEdges");
            // The first three edges rise strictly, and the fourth repeats the third.
            Assert.True(edges[0] > 0 && edges[0] < edges[1] && edges[1] < edges[2] && edges[2] == edges[3]);
            // sunDir is the normalised sun position: for (0.3, 0.9, 0.3) the length is about
            // 0.995, which gives about (0.302, 0.905, 0.302).
            float length = MathF.Sqrt(sun.X * sun.X + sun.Y * sun.Y + sun.Z * sun.Z);
            Assert.Equal([sun.X / length, sun.Y / length, sun.Z / length], (float[])GLDevice.GetUniform(fogAndLight, "sunDir"));
        }

        // A fourth cascade needs the extended cascades; turning them off reloads the effect.
        var settings = RenriLiaModSystem.Instance.ModSettings;
        settings.CascadeCount = 4;
        game.RenderFrame(0.016f);
        // A requested four reaches the chunk shader as three after one frame.
        Assert.Equal(3, GLDevice.GetUniform(chunkopaque.ProgramId, "cascadeCount"));
        settings.ExtendShadowmapCascades = false;
        // Three frames leave room for the reload this setting triggers.
        for (int i = 0; i < 3; i++) game.RenderFrame(0.016f);
        // With extended cascades off, the count falls to two.
        Assert.Equal(2, GLDevice.GetUniform(chunkopaque.ProgramId, "cascadeCount"));
        (culling, shadowmap) = (ProgramWith("#define VSR_TERRAINSHADOWS"), ProgramWith("uniform mat4 cascadeMatrixes[4];"));

        // A window resize rebuilds the effects' buffers in place of the old ones; the programs keep
        // the matrix UBO that the effect fills.
        int buffers = GLDevice.Buffers.Count;
        game.Resize(1600, 900);
        for (int i = 0; i < 3; i++) game.RenderFrame(0.016f);
        // The buffer total is unchanged, so the resize deleted as many buffers as it created.
        Assert.Equal(buffers, GLDevice.Buffers.Count);
        // The UBO is fetched again after the resize, and it still holds ClipToUV times the first
        // cascade matrix.
        ubo = (NamedUBO)game.ShaderPrograms["chunkopaque"].ubos["ShadowmapMatrixes"];
        Assert.Equal(Mat4f.Mul(new float[16], CSMath.ClipToUV, ((float[])GLDevice.GetUniform(shadowmap, "cascadeMatrixes"))[..16]), MemoryMarshal.Cast<byte, float>(GLDevice.Buffers[ubo.Handle]).ToArray()[..16]);

        settings.TerrainShadowsEnabled = false;
        GLDevice.Calls.Clear();
        game.RenderFrame(0.016f);
        Assert.Equal(0, GLDevice.GetUniform(game.ShaderPrograms["chunkopaque"].ProgramId, "terrainshadowsEnabled"));
        // Neither the culling program nor the shadowmap program may dispatch or draw once the
        // effect is off.
        Assert.DoesNotContain(GLDevice.Calls, c => c.Name is "DispatchCompute" or "MultiDrawArraysIndirectCount" && (c.Program == culling || c.Program == shadowmap));
        Assert.Empty(TestHost.Errors(game));
    }

    [Fact]
    public void EachSliceLiesInsideItsCascadesMap()
    {
        using var game = TestHost.Start();
        var mod = RenriLiaModSystem.Instance;
        // Built directly, outside the effect, with map sizes of 2048 and 1024.
        var program = new ShadowmapProgram(mod) { MapSizes = new(2048, 1024) };
        var screen = mod.FetchScreenSize();
        // A 70 degree vertical field of view with the screen's aspect; the projection spans 0.1 to
        // 1500.
        float fov = float.DegreesToRadians(70), aspect = (float)screen.Width / screen.Height;
        float[] projection = Mat4f.Perspective(Mat4f.Create(), fov, aspect, 0.1f, 1500);
        // The suns include one straight up and one below the horizon; the forward vectors include
        // steep looks up and down.
        Vec3f[] suns = [new(0.3f, 0.9f, 0.3f), new(0, 1, 0), new(-0.9f, 0.1f, 0.2f), new(0.2f, -0.4f, -0.8f)];
        float[][] forwards = [[0, -0.2f, -0.98f], [1, 0, 0], [0.3f, 0.9f, 0.1f], [-0.5f, -0.8f, 0.3f]];
        foreach (int count in (int[])[1, 3, 4])
        {
            mod.ModSettings.CascadeCount = count;
            foreach (var sun in suns)
                foreach (var forward in forwards)
                {
                    float[] view = Mat4f.LookAt(Mat4f.Create(), [0, 0, 0], forward, [0, 1, 0]);
                    // The frustum planes come from projection times view, the same matrices the
                    // slices are built from.
                    CSMath.ExtractFrustumPlanes(Mat4f.Mul(Mat4f.Create(), projection, view), true, out float[] planes);
                    program.Update(sun, new Vec3d(1000.3, 120.7, -512.2), view, fov, planes);
                    Assert.Equal(count, program.CascadeCnt);
                    // Slice edges start at the 0.1 near plane and continue with the program's
                    // split distances; slice c runs from edges[c] to edges[c + 1].
                    float[] edges = [0.1f, program.SplitEdges.X, program.SplitEdges.Y, program.SplitEdges.Z, program.SplitEdges.W];
                    for (int c = 0; c < count; c++)
                    {
                        // The corners of slice c in world space, from the inverted view matrix.
                        CSMath.ExtractFrustumVertices(Mat4f.Invert(new float[16], view), fov, aspect, edges[c], edges[c + 1], out Vec3f[] corners);
                        foreach (var corner in corners)
                        {
                            // Each corner times the column-major cascade matrix must land within
                            // -1 to 1 on x, y and z.
                            var m = program.CascadeMatrixes[c].Values;
                            // Orthographic, so w stays 1.
                            for (int axis = 0; axis < 3; axis++)
                                Assert.InRange(m[axis] * corner.X + m[4 + axis] * corner.Y + m[8 + axis] * corner.Z + m[12 + axis], -1f, 1f);
                        }
                    }
                }
        }
        program.Dispose();
    }

    /// <summary>Runs only where glslangValidator is installed.</summary>
    sealed class GlslangFactAttribute : FactAttribute
    {
        /// <summary>
        /// Marks the test as skipped when no folder on PATH holds a file named glslangValidator.
        /// </summary>
        public GlslangFactAttribute()
        {
            if (!(Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(dir => File.Exists(Path.Combine(dir, "glslangValidator"))))
                Skip = "glslangValidator is not installed";
        }
    }

    /// <summary>
    /// Every shader file of the mod with its includes expanded, and with the prefix its program
    /// compiled it with where a program did (found among the sources the GL stand-in was given).
    /// </summary>
    [GlslangFact]
    public void AllModShadersCompile()
    {
        // Two frames let the first-frame initializers build their programs before the recorded
        // sources are searched.
        using var game = TestHost.Start();
        game.RenderFrame(0.016f);
        game.RenderFrame(0.016f);
        string assets = Path.Combine(AppContext.BaseDirectory, "assets");
        // Include files from both the game and the mod asset folders, keyed by lower-case file
        // name; a name found in both makes ToDictionary throw.
        var includes = new[] { "game", "renrilia" }.SelectMany(domain => Directory.GetFiles(Path.Combine(assets, domain, "shaderincludes")))
            .ToDictionary(file => Path.GetFileName(file).ToLowerInvariant(), File.ReadAllText);
        // glslangValidator takes the stage from the last extension, so each file is written as
        // name.ext.stage.
        var stages = new Dictionary<string, string> { [".vsh"] = "vert", [".fsh"] = "frag", [".comp"] = "comp" };
        string temp = Directory.CreateTempSubdirectory("renrilia-glsl").FullName;
        var failures = new List<string>();
        foreach (string file in Directory.GetFiles(Path.Combine(assets, "renrilia", "shaders")))
        {
            // Each #include line is replaced whole by the named file's text; an unknown name
            // throws KeyNotFoundException.
            string code = Regex.Replace(File.ReadAllText(file), @"^#include\s+(\S+).*$", m => includes[m.Groups[1].Value.ToLowerInvariant()], RegexOptions.Multiline);
            // split is the index just past the #version line, dividing that line from the body.
            int split = code.IndexOf('\n', code.IndexOf("#version")) + 1;
            // A recorded source matches when it starts with the same version line and ends with
            // the same body, so any prefix inserted after #version is kept; without a match the
            // expanded file is compiled as it is.
            string compiled = GLDevice.ShaderSources.Values.FirstOrDefault(s => s.Length >= code.Length && s.StartsWith(code[..split]) && s.EndsWith(code[split..])) ?? code;
            string path = Path.Combine(temp, Path.GetFileName(file) + "." + stages[Path.GetExtension(file)]);
            File.WriteAllText(path, compiled);
            // Standard output is read to the end before waiting, so a long report cannot block the
            // process on a full pipe.
            using var validator = Process.Start(new ProcessStartInfo("glslangValidator", [path]) { RedirectStandardOutput = true })!;
            string output = validator.StandardOutput.ReadToEnd();
            validator.WaitForExit();
            if (validator.ExitCode != 0) failures.Add(output);
        }
        // The temporary folder is removed before the assertion, so it is cleaned up even when
        // compiles fail.
        Directory.Delete(temp, true);
        Assert.Empty(failures);
    }
}

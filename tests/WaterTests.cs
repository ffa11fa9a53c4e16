/*
 * Checks the water, skybox reflection and underwater features through the recorded GL device. The
 * game's liquid and sky programs get the mod's defines and lines injected into their sources. The
 * liquid pass writes into an extra G-buffer layer, and three full-screen passes run in a fixed
 * order each frame, with uniforms taken from the render state. The second test flips the mod
 * settings and checks both the recompiled defines and which programs still draw, including across
 * window resizes.
 */
using OpenTK.Graphics.OpenGL;
using RenriLia.RenriLia;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Xunit;

namespace RenriLia.Tests;

public class WaterTests
{
    /// <summary>The newest program with a shader whose source holds the text.</summary>
    static int ProgramWith(string text) =>
        GLDevice.Programs.Where(p => p.Value.Any(s => GLDevice.ShaderSources.GetValueOrDefault(s, "").Contains(text))).Max(p => p.Key);

    /// <summary>
    /// Single throws unless the program has exactly one shader of the requested type.
    /// </summary>
    static string Source(int program, ShaderType type) =>
        GLDevice.ShaderSources[GLDevice.Programs[program].Single(s => GLDevice.Shaders[s] == type)];

    static int Draws(int program) => GLDevice.Calls.Count(c => c.Name == "DrawArrays" && c.Program == program);

    /// <summary>The first frame loads the cloud program and runs the effects' initializers.</summary>
    static ClientMain StartAndRender()
    {
        var game = TestHost.Start();
        game.RenderFrame(0.016f);
        // Calls are cleared after the first frame, so each test reads only the second frame's
        // calls.
        GLDevice.Calls.Clear();
        game.RenderFrame(0.016f);
        return game;
    }

    [Fact]
    public void PatchesTheGameProgramsAndRunsTheThreePassesFromTheRenderState()
    {
        using var game = StartAndRender();
        var liquid = game.ShaderPrograms["chunkliquid"];
        // The fragment shader gains a colour output at location 3 for the water data.
        Assert.Contains("#define CS_WATER_ENABLED 1", Source(liquid.ProgramId, ShaderType.FragmentShader));
        Assert.Contains("layout (location=3) out vec4 csDataF;", Source(liquid.ProgramId, ShaderType.FragmentShader));
        Assert.Contains("calcCSWaterEffectsInput(cameraPos, worldPos);", Source(liquid.ProgramId, ShaderType.VertexShader));
        // The cloud mod's program is found by a line it draws with.
        int cloud = ProgramWith("drawPixelToSkyBox(colour)");
        // The define may sit in either stage, so both sources are searched together.
        foreach (int sky in new[] { cloud, game.ShaderPrograms["nightsky"].ProgramId, game.ShaderPrograms["celestialobject"].ProgramId })
            Assert.Contains("#define CS_SKYBOX_ENABLED 1", Source(sky, ShaderType.FragmentShader) + Source(sky, ShaderType.VertexShader));
        Assert.Empty(TestHost.Errors(game));

        // The liquid pass writes into the G-buffer that the transparent framebuffer now holds,
        // after the opaque depth was kept.
        var render = game.Api.Render;
        var primary = render.FrameBuffers[(int)EnumFrameBuffer.Primary];
        int gBuffer = GLDevice.Framebuffers[render.FrameBuffers[(int)EnumFrameBuffer.Transparent].FboId][FramebufferAttachment.ColorAttachment3];
        // The transparent framebuffer's fourth colour attachment is a texture with three layers.
        Assert.Equal(3, GLDevice.Textures[gBuffer].Depth);
        // A depth-only blit reads from the primary framebuffer.
        Assert.Contains(GLDevice.Calls, c => c.Name == "BlitFramebuffer" && (int)c.Args[0] == primary.FboId && (ClearBufferMask)c.Args[9] == ClearBufferMask.DepthBufferBit);
        // Draw buffer 3 of the transparent framebuffer, the G-buffer attachment, is cleared.
        Assert.Contains(GLDevice.Calls, c => c.Name == "ClearBuffer" && c.Framebuffer == render.FrameBuffers[(int)EnumFrameBuffer.Transparent].FboId && (int)c.Args[1] == 3);

        int normals = ProgramWith("uniform float wavesEnabled;"), ssr = ProgramWith("uniform float cameraPitch;"), compose = ProgramWith("uniform samplerCube skyCubeMap;");
        int[] programs = [normals, ssr, compose];
        var passes = GLDevice.Calls.Where(c => c.Name == "DrawArrays" && programs.Contains(c.Program)).ToList();
        // The normals, reflection and compose passes each draw exactly once, in that order.
        Assert.Equal(programs, passes.Select(c => c.Program));
        // The compose pass writes into the primary framebuffer's first colour texture.
        Assert.Equal(primary.ColorTextureIds[0], GLDevice.Framebuffers[passes[2].Framebuffer][FramebufferAttachment.ColorAttachment0]);

        Assert.Equal(0.3f, GLDevice.GetUniform(compose, "reflectionStrength"));
        Assert.Equal(new[] { primary.Width, primary.Height }, GLDevice.GetUniform(compose, "screenSize"));
        Assert.Equal(new[] { primary.Width, primary.Height }, GLDevice.GetUniform(ssr, "screenSize"));
        // cameraPitch is the arcsine of the forward vector's y: a level view gives 0, and a view
        // straight up gives about 1.571.
        Assert.Equal((float)Math.Asin(game.MainCamera.forwardVec.Y), GLDevice.GetUniform(ssr, "cameraPitch"));

        // Several settings and render states change at once; a single frame must carry them all
        // into the uniforms.
        RenriLiaModSystem.Instance.ModSettings.reflectionStrength = 0.8f;
        game.ShaderUniforms.SunPosition3D = new(-0.5f, 0.6f, 0.1f);
        game.ShaderUniforms.CameraUnderwater = 1;
        game.Player.CameraMode = EnumCameraMode.ThirdPerson;
        game.RenderFrame(0.016f);
        Assert.Equal(0.8f, GLDevice.GetUniform(compose, "reflectionStrength"));
        Assert.Equal(new[] { -0.5f, 0.6f, 0.1f }, GLDevice.GetUniform(compose, "sunPosition"));
        Assert.Equal(new[] { -0.5f, 0.6f, 0.1f }, GLDevice.GetUniform(normals, "sunPosition"));
        Assert.Equal(1f, GLDevice.GetUniform(normals, "cameraUnderwater"));
        Assert.Equal(1f, GLDevice.GetUniform(cloud, "cameraUnderwater"));
        // In third person, the camera-to-player offset is the forward vector scaled by minus the
        // camera distance: a distance of 4 looking along +z gives (0, 0, -4).
        var behind = game.MainCamera.forwardVec * -game.MainCamera.Tppcameradistance;
        Assert.Equal(new[] { (float)behind.X, (float)behind.Y, (float)behind.Z }, GLDevice.GetUniform(liquid.ProgramId, "cameraToPlayerPos"));
    }

    [Fact]
    public void SkyboxSSRUnderwaterAndWaterSettingsChangeWhatIsDrawnAndCompiled()
    {
        using var game = StartAndRender();
        var settings = RenriLiaModSystem.Instance.ModSettings;
        var nightsky = game.ShaderPrograms["nightsky"];
        // Five faces: the one straight down is never reflected.
        Assert.Equal(5, Draws(nightsky.ProgramId));
        Assert.Equal(10, Draws(game.ShaderPrograms["celestialobject"].ProgramId));
        // and the cloud mod's own draw
        Assert.Equal(6, Draws(ProgramWith("drawPixelToSkyBox(colour)")));

        settings.SkyboxReflectionsEnabled = false;
        settings.SSREnabled = false;
        GLDevice.Calls.Clear();
        game.RenderFrame(0.016f);
        // Skybox reflections off recompiles nightsky with the define set to 0 and stops its face
        // draws; with SSR off the reflection pass is skipped, while compose still draws once.
        Assert.Contains("#define CS_SKYBOX_ENABLED 0", Source(nightsky.ProgramId, ShaderType.FragmentShader));
        Assert.Equal(0, Draws(nightsky.ProgramId));
        Assert.Equal(0, Draws(ProgramWith("uniform float cameraPitch;")));
        Assert.Equal(1, Draws(ProgramWith("uniform samplerCube skyCubeMap;")));

        settings.UnderwaterSurfaceEnabled = false;
        // No frame runs in between, yet both passes already carry the new define.
        Assert.Contains("#define CS_UNDERWATER_ENABLED 0", Source(ProgramWith("uniform float wavesEnabled;"), ShaderType.FragmentShader));
        Assert.Contains("#define CS_UNDERWATER_ENABLED 0", Source(ProgramWith("uniform samplerCube skyCubeMap;"), ShaderType.FragmentShader));

        settings.WaterEffectsEnabled = false;
        var liquid = game.ShaderPrograms["chunkliquid"];
        // Water effects off rewrites both liquid stages at once, and the next frame skips compose.
        Assert.Contains("#define CS_WATER_ENABLED 0", Source(liquid.ProgramId, ShaderType.FragmentShader));
        Assert.Contains("#define CS_WATER_ENABLED 0", Source(liquid.ProgramId, ShaderType.VertexShader));
        GLDevice.Calls.Clear();
        game.RenderFrame(0.016f);
        Assert.Equal(0, Draws(ProgramWith("uniform samplerCube skyCubeMap;")));

        // Off, it stays off once a framebuffer rebuild's first-frame pass has run; turned on while
        // that pass is pending, it draws only from the frame after the pass.
        game.Resize(1600, 900);
        // Two frames after the resize run its first-frame pass and one more, and compose stays
        // off.
        for (int i = 0; i < 2; i++) game.RenderFrame(0.016f);
        Assert.Equal(0, Draws(ProgramWith("uniform samplerCube skyCubeMap;")));
        // Water is turned back on before any frame, so the setting lands while the resize's pass
        // is still pending.
        game.Resize(1280, 720);
        settings.WaterEffectsEnabled = true;
        GLDevice.Calls.Clear();
        game.RenderFrame(0.016f);
        Assert.Equal(0, Draws(ProgramWith("uniform samplerCube skyCubeMap;")));
        game.RenderFrame(0.016f);
        Assert.Equal(1, Draws(ProgramWith("uniform samplerCube skyCubeMap;")));
    }
}

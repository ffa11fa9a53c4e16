/*
 * Gives the night sky fragment shader an outputToSkybox switch, under CS_SKYBOX_ENABLED, that
 * changes how the sky's alpha is computed.
 */
using Vintagestory.API.Client;

namespace RenriLia.Patches;

internal static class NightSkyPatches
{
    internal static ShaderPatch s_nightsky_fsh_uniform = new(
        "nightsky_fsh_uniform",
        EnumShaderType.FragmentShader,
        @"uniform float fogMinIn;[\r\n\s]+",
        "REPLACEWITHMATCHED\r\n\r\n#if CS_SKYBOX_ENABLED > 0\r\nuniform int outputToSkybox = 0;\r\n#endif\r\n", true);

    /// <summary>
    /// Skybox alpha is the largest colour channel, so (0.1, 0.3, 0.2) gives 0.3; on the normal
    /// path, dayLight 0.3 gives 1 - 2*0.25 = 0.5.
    /// </summary>
    internal static ShaderPatch s_nightsky_fsh_output = new(
        "nightsky_fsh_output",
        EnumShaderType.FragmentShader,
        @"skyCol\.a = max\(0\.0, 1 - 2\*\(dayLight - 0\.05\)\);[\r\n\s]+",
        "    #if CS_SKYBOX_ENABLED > 0\r\n    skyCol.a = outputToSkybox > 0? max(max(skyCol.r, skyCol.g), skyCol.b) : max(0.0, 1 - 2*(dayLight - 0.05));\r\n    #else\r\n    REPLACEWITHMATCHED\r\n    #endif\r\n", true);
}

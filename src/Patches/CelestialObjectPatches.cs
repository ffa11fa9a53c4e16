/*
 * Regex edits to the celestial object shaders that add a skybox render path, each wrapped in #if
 * CS_SKYBOX_ENABLED > 0 so the shader is unchanged when that define is 0. The vertex patches
 * declare skyboxMatrix and apply it to worldPos; the fragment patches declare outputToSkybox and
 * use it to change the output, so each use compiles only alongside its declaration patch.
 */
using Vintagestory.API.Client;

namespace RenriLia.Patches;

internal static class CelestialObjectPatches
{
    /// <summary>
    /// The [\r\n\s]+ tail lets the match accept either line ending and any indentation after the
    /// line.
    /// </summary>
    internal static ShaderPatch s_celestialobject_vsh_uniform = new(
        "celestialobject_vsh_uniform",
        EnumShaderType.VertexShader,
        @"uniform int extraGlow;[\r\n\s]+",
        "REPLACEWITHMATCHED\r\n\r\n#if CS_SKYBOX_ENABLED > 0\r\nuniform mat4 skyboxMatrix;\r\n#endif\r\n", true);

    /// <summary>
    /// skyboxMatrix is applied after modelMatrix, so vertices are first placed in world space and
    /// then moved by the skybox transform.
    /// </summary>
    internal static ShaderPatch s_celestialobject_vsh_transform = new(
        "celestialobject_vsh_transform",
        EnumShaderType.VertexShader,
        @"vec4 worldPos = modelMatrix \* vec4\(vertexPositionIn, 1\.0\);[\r\n\s]+",
        "    #if CS_SKYBOX_ENABLED > 0\r\n    vec4 worldPos = skyboxMatrix * modelMatrix * vec4(vertexPositionIn, 1.0);\r\n    #else\r\n    REPLACEWITHMATCHED\r\n    #endif\r\n", true);

    /// <summary>
    /// outputToSkybox defaults to 0, which leaves normal draws unchanged until the uniform is set.
    /// </summary>
    internal static ShaderPatch s_celestialobject_fsh_uniform = new(
        "celestialobject_fsh_uniform",
        EnumShaderType.FragmentShader,
        @"uniform float dayLight;[\r\n\s]+",
        "REPLACEWITHMATCHED\r\n\r\n#if CS_SKYBOX_ENABLED > 0\r\nuniform int outputToSkybox = 0;\r\n#endif\r\n", true);

    /// <summary>
    /// For the skybox, fragments with alpha ≤ 0.33 and glow red ≤ 0.15 are discarded. The alpha of
    /// what remains is taken from texColor.r. Underwater effects apply to the normal draw only.
    /// </summary>
    internal static ShaderPatch s_celestialobject_fsh_output = new(
        "celestialobject_fsh_output",
        EnumShaderType.FragmentShader,
        @"float murkiness=getSkyMurkiness\(\);[\r\n\s]+outColor\.rgb = applyUnderwaterEffects\(outColor\.rgb, murkiness\);[\r\n\s]+",
        "    #if CS_SKYBOX_ENABLED > 0\r\n    if(outputToSkybox > 0 && outColor.a <= 0.33 && outGlow.r <= 0.15) discard;\r\n    outColor.a = outputToSkybox > 0? texColor.r : outColor.a;\r\n    vec3 skyboxColor = outColor.rgb;\r\n    REPLACEWITHMATCHED    if(outputToSkybox > 0) outColor.rgb = skyboxColor;\r\n    #else\r\n    REPLACEWITHMATCHED\r\n    #endif\r\n", true);
}

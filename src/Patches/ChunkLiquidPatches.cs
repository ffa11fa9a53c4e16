/*
 * Edits the liquid chunk shaders so that, with CS_WATER_ENABLED on, they write per-fragment water
 * data and skip droplet noise and specular reflection. The vertex side computes a camera-relative
 * position and a depth for each vertex; the fragment side normalizes it and writes it to output
 * location 3. Paired start and end patches wrap existing blocks in #if and #endif, so both patches
 * of a pair must apply or the preprocessor blocks no longer balance.
 */
using Vintagestory.API.Client;

namespace RenriLia.Patches;

internal static class ChunkLiquidPatches
{
    internal static ShaderPatch s_chunkliquid_fsh_function = new(
        "chunkliquid_fsh_function",
        EnumShaderType.FragmentShader,
        @"vec2 droplethash3\( vec2 p \)",
        "/* RenriLia */\r\n#if CS_WATER_ENABLED > 0\r\nin vec4 csData;\r\nin float animatedFlag;\r\nlayout (location=3) out vec4 csDataF;\r\n\r\nvoid outputCSWaterEffectsInput() {\r\n    // Animated bit seems best for indicating water surface\r\n    float sE = skyExposed == 1? 1 : -1;\r\n    // \"Normalize\" world space position to abs(y)=1 so we can use it to track OIT layers\r\n    csDataF = animatedFlag > 0.999? vec4(csData.xyz / abs(csData.y), sE * csData.w) : vec4(0);\r\n}\r\n/* gBuffer Out\r\nrgb - world space \"view\" vector\r\na - camera space depth; 0: do not draw, sign: skyExposed\r\n*/\r\n#endif\r\n\r\nREPLACEWITHMATCHED",
        true);

    /// <summary>
    /// csDataF is written just before drawPixel: csData (2, -4, 6, d) on an animated, sky-exposed
    /// fragment gives (0.5, -1, 1.5, d), and any non-animated fragment gives all zeros.
    /// </summary>
    internal static ShaderPatch s_chunkliquid_fsh_execute = new(
        "chunkliquid_fsh_execute",
        EnumShaderType.FragmentShader,
        @"drawPixel\(texColor, accuWeight\);",
        "/* RenriLia */\r\n#if CS_WATER_ENABLED > 0\r\noutputCSWaterEffectsInput();\r\n#endif\r\n\r\nREPLACEWITHMATCHED",
        true);

    internal static ShaderPatch s_chunkliquid_fsh_removedropletnoise_start = new(
        "chunkliquid_fsh_removedropletnoise_start",
        EnumShaderType.FragmentShader,
        @"\/\/ Droplet noise[\r\n\s]+float f = 0;[\r\n\s]+if \(skyExposed > 0\) {",
        "// Droplet noise\r\nfloat f = 0;\r\n#if CS_WATER_ENABLED == 0\r\nif (skyExposed > 0) {");

    /// <summary>
    /// Closes the #if opened by the start patch, placing it after the droplet block's brace, so f
    /// stays 0.
    /// </summary>
    internal static ShaderPatch s_chunkliquid_fsh_removedropletnoise_end = new(
        "chunkliquid_fsh_removedropletnoise_end",
        EnumShaderType.FragmentShader,
        @"f = dropletnoise\(uv\);[\r\n\s]+}[\r\n]",
        "REPLACEWITHMATCHED\r\n#endif",
        true);

    internal static ShaderPatch s_chunkliquid_fsh_removespecular_start = new(
        "chunkliquid_fsh_removespecular_start",
        EnumShaderType.FragmentShader,
        @"\/\/ Specular reflection[\r\n\s]+#if SHADOWQUALITY == 0",
        "// Specular reflection\r\n#if CS_WATER_ENABLED == 0\r\n#if SHADOWQUALITY == 0");

    /// <summary>
    /// The closing #endif goes after the specular block's own #endif; with f at 0, texColor.rgb *=
    /// 1 + f multiplies by 1 and leaves the colour as it is.
    /// </summary>
    internal static ShaderPatch s_chunkliquid_fsh_removespecular_end = new(
        "chunkliquid_fsh_removespecular_end",
        EnumShaderType.FragmentShader,
        @"#endif[\r\n\s]+texColor\.rgb \*= 1 \+ f;",
        "#endif\r\nREPLACEWITHMATCHED",
        true);

    /// <summary>
    /// Inserted before main so that the helper and its outputs are declared before main calls it;
    /// lava vertices get a zero csData.
    /// </summary>
    internal static ShaderPatch s_chunkliquid_vsh_function = new(
        "chunkliquid_vsh_function",
        EnumShaderType.VertexShader,
        @"void main\(void\)",
        "/* RenriLia */\r\n#if CS_WATER_ENABLED > 0\r\nout vec4 csData;\r\nout float animatedFlag;\r\n\r\nuniform vec3 cameraToPlayerPos;\r\n\r\nvoid calcCSWaterEffectsInput(vec4 cameraPos, vec4 worldPos)\r\n{\r\n    animatedFlag = (waterFlagsIn & 1);\r\n    csData = (waterFlagsIn & LiquidIsLavaBitMask) == 0? vec4(worldPos.xyz - cameraToPlayerPos, abs(cameraPos.z / cameraPos.w)) : vec4(0);\r\n}\r\n#endif\r\n\r\nREPLACEWITHMATCHED",
        true);

    internal static ShaderPatch s_chunkliquid_vsh_execute = new(
        "chunkliquid_vsh_execute",
        EnumShaderType.VertexShader,
        @"calcColorMapUvs\(colormapData, truePos \+ vec4\(playerpos, 1\), rgbaLightIn\.a, false\);",
        "REPLACEWITHMATCHED\r\n\r\n    // RenriLia\r\n    #if CS_WATER_ENABLED > 0\r\n    calcCSWaterEffectsInput(cameraPos, worldPos); \r\n    #endif",
        true);
}

/*
 * Adds a second drawing mode to the volumetric cloud shaders, chosen at runtime by drawToSkyBox.
 * In mode 0 the vertex shader keeps its fullscreen quad built from p.xy. In mode 1 it projects the
 * now three-component p with mvpMatrix, and the fragment shader writes to outAccu instead of
 * calling drawPixel.
 */
using System.Text.RegularExpressions;
using Vintagestory.API.Client;

namespace RenriLia.Patches;

internal static class CloudVolumetricPatches
{
    /// <summary>
    /// The weight factor scales rgb and a alike, so avgColor reduces to color.rgb / color.a unless
    /// accum.a falls outside the clamp range; for color (0.2, 0.2, 0.2, 0.5) the result is 0.4
    /// grey.
    /// </summary>
    internal static ShaderPatch s_cloudvolumetric_fsh_function = new(
        "cloudvolumetric_fsh_function",
        EnumShaderType.FragmentShader,
        @"vec4 dither\(vec4 colour, float depth\){",
        "// RenriLia\r\n#if CS_SKYBOX_ENABLED > 0\r\nuniform int drawToSkyBox = 0;\r\nuniform float cameraUnderwater;\r\nvoid drawPixelToSkyBox(vec4 color) {\r\n    float weight = luma(color.rgb / color.a);\r\n\r\n    // From transparentcompose.fsh\r\n\tvec4 accum = color * weight * weight * 6000.0;\r\n\tvec3 avgColor = accum.rgb / clamp(accum.a, 0.00001, 65000);\r\n\r\n\toutAccu = vec4(avgColor, color.a);\r\n\t//outGlow = vec4(0.0, 0.0, 0.0, color.a); not sure what to do with this atm\r\n}\r\n#endif\r\n\r\nREPLACEWITHMATCHED",
        true);

    /// <summary>
    /// With skyboxes enabled, normal draws are also discarded whenever cameraUnderwater exceeds
    /// 0.7.
    /// </summary>
    internal static ShaderPatch s_cloudvolumetric_fsh_execute = new(
        "cloudvolumetric_fsh_execute",
        EnumShaderType.FragmentShader,
        @"drawPixel\(colour\);",
        "// RenriLia\r\n#if CS_SKYBOX_ENABLED > 0\r\nif(drawToSkyBox == 1) drawPixelToSkyBox(colour);\r\nelse if(cameraUnderwater > 0.7) discard;\r\nelse drawPixel(colour);\r\n#else\r\nREPLACEWITHMATCHED\r\n#endif",
        true);

    internal static ShaderPatch s_cloudvolumetric_vsh_extendp = new(
        "cloudvolumetric_vsh_extendp",
        EnumShaderType.VertexShader,
        @"layout\(location = 0\) in vec2 p;",
        "layout(location = 0) in vec3 p;");

    /// <summary>
    /// The optional (\.xy)? groups let this match whether or not p is already swizzled, and
    /// ExplicitCapture keeps those groups from capturing.
    /// </summary>
    internal static ShaderPatch s_cloudvolumetric_vsh_accessp = new(
        "cloudvolumetric_vsh_accessp",
        EnumShaderType.VertexShader,
        @"gl_Position = vec4\(p(\.xy)?, 0.0, 1.0\);[\r\n\s]+uv = p \* 0.5 \+ 0.5;[\r\n\s]+ndc = p(\.xy)?;",
        "gl_Position = vec4(p.xy, 0.0, 1.0);\r\nuv = p.xy * 0.5 + 0.5;\r\nndc = p.xy;",
        false, null, null, RegexOptions.ExplicitCapture);

    internal static ShaderPatch s_cloudvolumetric_vsh_uniforms = new(
        "cloudvolumetric_vsh_uniforms",
        EnumShaderType.VertexShader,
        @"out vec2 ndc;",
        "REPLACEWITHMATCHED\r\n\r\n#if CS_SKYBOX_ENABLED > 0\r\nuniform mat4 mvpMatrix;\r\nuniform int drawToSkyBox = 0;\r\n#endif",
        true);

    internal static ShaderPatch s_cloudvolumetric_vsh_ifstart = new(
        "cloudvolumetric_vsh_ifstart",
        EnumShaderType.VertexShader,
        @"gl_Position = vec4\(p(\.xy)?, 0.0, 1.0\);",
        "#if CS_SKYBOX_ENABLED > 0\r\nif(drawToSkyBox == 0) {\r\n#endif\r\nREPLACEWITHMATCHED",
        true, null, null, RegexOptions.ExplicitCapture);

    /// <summary>
    /// Consumes the closing brace of main and writes it back after the else branch; a clip position
    /// (1, -0.5, z, 2) gives ndc (0.5, -0.25) and uv (0.75, 0.375).
    /// </summary>
    internal static ShaderPatch s_cloudvolumetric_vsh_ifend = new(
        "cloudvolumetric_vsh_ifend",
        EnumShaderType.VertexShader,
        @"ndc = p(\.xy)?;[\r\n\s]+}",
        "ndc = p.xy;\r\n#if CS_SKYBOX_ENABLED > 0\r\n} else {\r\nvec4 pSphere = mvpMatrix * vec4(p, 1);\r\ngl_Position = pSphere;\r\nndc = pSphere.xy / pSphere.w;\r\nuv = ndc * 0.5 + 0.5;\r\n}\r\n#endif\r\n}",
        false, null, null, RegexOptions.ExplicitCapture);
}

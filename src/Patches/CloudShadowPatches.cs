/*
 * Defines one group of fragment-shader text patches that together add cloud shadows to a
 * fogandlight shader. Each patch anchors on its own pattern: it enables explicit uniform
 * locations, declares the cloud uniforms, inserts a getCloudShadows function ahead of
 * getBrightnessFromShadowMap, and lowers the brightness value b with it. Every patch is a static
 * non-public ShaderPatch field, because that is how ShaderPatcher's reflection gathers the group.
 */
using Vintagestory.API.Client;

namespace RenriLia.Patches;

internal static class CloudShadowPatches
{
    /// <summary>
    /// GLSL requires the #version line to stay first, so the extension is placed right after it;
    /// the layout(location=10) sampler declared below depends on it.
    /// </summary>
    internal static ShaderPatch s_fogandlight_fsh_extension = new(
        Watermark: "fogandlight_fsh_extension",
        Type: EnumShaderType.FragmentShader,
        Pattern: @"^#version\s[\d]+\s[\w]+[\r\n\s]+",
        Patch: """
        REPLACEWITHMATCHED

        #extension GL_ARB_explicit_uniform_location : enable

        """
    );

    /// <summary>
    /// Each listed line is inserted only if the shader doesn't already contain it, so a uniform
    /// that the base shader or another patch group already declares is not declared twice.
    /// </summary>
    internal static ShaderPatch s_fogandlight_fsh_clouduniforms = new(
        Watermark: "fogandlight_fsh_clouduniforms",
        Type: EnumShaderType.FragmentShader,
        Pattern: @"uniform sampler2DShadow shadowMapNear;[\r\n\s]+#endif[\r\n\s]+",
        Patch: """
        REPLACEWITHMATCHED

        // CS Cloud Shadows
        REPLACEWITHLINES

        """,
        Lines: [
            "uniform int cloudshadowsEnabled;",
            "layout(location=10) uniform sampler2D cloudShadowmap;",
            "uniform vec3 cloudspaceOrigin;",
            "uniform int cloudmapSize;",
            "uniform int cloudTileSize;",
            "uniform vec3 sunPosition;",
            "uniform int cloudShadowStyle;",
            "uniform float cloudShadowMax;",
            "uniform float cloudStart;",
            "uniform float cloudRange;",
            "uniform float cloudshadowK;"
        ]
    );

    /// <summary>
    /// Worked example: cloud plane y 200, world position y 100 and sun (0.5, 1, 0) give
    /// toCloudPlane (50, 100, 0), so the cloud map is read 50 blocks toward +x. Points past half
    /// the map size return full light, and a sun with |y| ≤ 0.01 gets no shift. The final clamp
    /// means cloudShadowMax 0.6 never darkens below 0.4.
    /// </summary>
    internal static ShaderPatch s_fogandlight_fsh_cloudfunction = new(
        Watermark: "fogandlight_fsh_cloudfunction",
        Type: EnumShaderType.FragmentShader,
        Pattern: @"float getBrightnessFromShadowMap\(\) {",
        Patch: """
        float getCloudShadows() {
            ivec2 texPos = ivec2(gl_FragCoord.xy);
            #ifdef CS_ISSTANDARD
            if (skyShaded > 0) return 1.;
            #endif

            // Slide position in sun direction to intersect cloud plane
            vec3 toCloudPlane = abs(sunPosition.y) > 0.01? (cloudspaceOrigin.y - FETCHREPLACE0.y) * (sunPosition / sunPosition.y) : vec3(0);
            vec2 cloudmapPos = (FETCHREPLACE0.xz + toCloudPlane.xz) / cloudTileSize;
            if (min(cloudmapPos.x, cloudmapPos.y) < cloudmapSize * -0.5 || max(cloudmapPos.x, cloudmapPos.y) > cloudmapSize * 0.5) return 1.;
            cloudmapPos -= cloudspaceOrigin.xz;
            vec2 cloudmapUV = cloudmapPos / cloudmapSize;
            float cloudExpShadow = cloudShadowStyle == 0? texelFetch(cloudShadowmap, ivec2(cloudmapPos) * 4, 0).r : texture(cloudShadowmap, cloudmapUV).r;
            float shadowmapDepth = clamp((sign(sunPosition.y) * length(toCloudPlane) / cloudTileSize + cloudStart) / cloudRange, 0, 1);
            return clamp(exp(-cloudshadowK*shadowmapDepth) * cloudExpShadow, 1 - cloudShadowMax, 1);
        }

        REPLACEWITHMATCHED

        """,
        Fetch: [
            @"in vec\d (worldPos|fWorldPos);[\r\n]"
        ]
    );

    /// <summary>
    /// min keeps the darker value, so cloud shadows can only lower brightness and never raise it.
    /// </summary>
    internal static ShaderPatch s_fogandlight_fsh_cloudapply = new(
        Watermark: "fogandlight_fsh_cloudapply",
        Type: EnumShaderType.FragmentShader,
        Pattern: @"b = clamp\(b \+ blockBrightness, 0, 1\);[\r\n\s]+",
        Patch: """
            if (cloudshadowsEnabled > 0) b = min(b, getCloudShadows());
            REPLACEWITHMATCHED

        """
    );
}

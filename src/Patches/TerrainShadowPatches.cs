using System.Text.RegularExpressions;
using Vintagestory.API.Client;

namespace RenriLia.Patches;

internal static class TerrainShadowPatches
{
    internal static ShaderPatch s_fogandlight_fsh_extension = new(
        Watermark: "fogandlight_fsh_extension",
        Type: EnumShaderType.FragmentShader,
        Pattern: @"^#version\s[\d]+\s[\w]+[\r\n\s]+",
        Patch: """
        REPLACEWITHMATCHED

        #extension GL_ARB_explicit_uniform_location : enable
        #extension GL_ARB_gpu_shader5 : enable

        """
    );

    internal static ShaderPatch s_fogandlight_vsh_terrainuniforms = new(
        Watermark: "fogandlight_vsh_terrainuniforms",
        Type: EnumShaderType.VertexShader,
        Pattern: @"out vec3 blockLight;[\r\n\s]+",
        Patch: """
        REPLACEWITHMATCHED

        uniform vec3 sunDir;

        #ifdef CS_VERTEXTERRAINSHADOWS

        // CS Terrain Shadows
        out vec4 terrainShadowPos;
        flat out int terrainShadowIdx;
        uniform int cascadeCount;
        uniform vec4 shadowNormalOffsets;
        uniform vec4 splitEdges;
        uniform ShadowmapMatrixes
        {
            mat4[4] terrainShadowMatrixes;
        };

        #endif

        #ifdef CS_FRAGMENTTERRAINSHADOWS

        out float normalOffsetPrecursor;

        #endif

        """
    );

    internal static ShaderPatch s_fogandlight_vsh_terrainapply = new(
        Watermark: "fogandlight_vsh_terrainapply",
        Type: EnumShaderType.VertexShader,
        Pattern: @"[\r\n\s](frag)?[Nn]ormal = (unpack[Nn]ormal[v]?\((render)?[Ff]lags(In)?\)|normalv\.xyz);[\r\n]",
        Patch: """

        REPLACEWITHMATCHED

        // Normal offset shadow biasing, based on https://github.com/godotengine/godot/issues/17260
        float cosLightAngle = dot(sunDir, FETCHREPLACE1);
        float normalOffsetScale = clamp(1 - cosLightAngle, 0, 1);

        #ifdef CS_VERTEXTERRAINSHADOWS

        // CS Terrain Shadows
        vec3 cornerPos = vdata.xyz + origin;
        float csDepth = -(cornerPos.x * modelViewMatrix[0][2] + cornerPos.y * modelViewMatrix[1][2] + cornerPos.z * modelViewMatrix[2][2] + modelViewMatrix[3][2]);
        terrainShadowIdx = csDepth <= splitEdges[0]? 0
            : csDepth <= splitEdges[1]? 1
            : csDepth <= splitEdges[2]? 2
            : 3;
        terrainShadowIdx = min(terrainShadowIdx, cascadeCount);
        if(terrainShadowIdx >= 0) {
            terrainShadowPos = (terrainShadowMatrixes[terrainShadowIdx] * vec4(FETCHREPLACE0.xyz, 1));

            normalOffsetScale *= shadowNormalOffsets[terrainShadowIdx];
            vec3 shadowOffset = FETCHREPLACE1.xyz * normalOffsetScale;
            vec2 offsetShadowPos = (terrainShadowMatrixes[terrainShadowIdx] * vec4(FETCHREPLACE0.xyz + shadowOffset, 1)).xy;

            terrainShadowPos.xy = offsetShadowPos;
        }

        #endif

        #ifdef CS_FRAGMENTTERRAINSHADOWS

        normalOffsetPrecursor = normalOffsetScale;

        #endif

        """,
        Fetch: [
            @"out vec\d (worldPos|fWorldPos);[\r\n]",
            @"[\r\n\s](fragNormal|normal) = "
        ],
        RegexOptions: RegexOptions.ExplicitCapture
    );

    internal static ShaderPatch s_fogandlight_fsh_terrainuniforms = new(
        Watermark: "fogandlight_fsh_terrainuniforms",
        Type: EnumShaderType.FragmentShader,
        Pattern: @"uniform sampler2DShadow shadowMapNear;[\r\n\s]+#endif[\r\n\s]+",
        Patch: """
        REPLACEWITHMATCHED

        // CS Terrain Shadows
        layout(location=11) uniform sampler2DArrayShadow terrainShadowNear;
        layout(location=12) uniform sampler2DArrayShadow terrainShadowFar;
        uniform int terrainshadowsEnabled = 0;
        uniform float terrainShadowsMax;
        uniform int dontMixWithBaseShadows;

        #ifdef CS_VERTEXTERRAINSHADOWS

        in vec4 terrainShadowPos;
        flat in int terrainShadowIdx;

        #endif

        #ifdef CS_FRAGMENTTERRAINSHADOWS

        in float normalOffsetPrecursor;
        uniform int cascadeCount;
        uniform vec4 shadowNormalOffsets;
        uniform vec4 splitEdges;
        uniform ShadowmapMatrixes
        {
            mat4[4] terrainShadowMatrixes;
        };

        #endif

        """
    );

    internal static ShaderPatch s_fogandlight_fsh_terrainfunction = new(
        Watermark: "fogandlight_fsh_terrainfunction",
        Type: EnumShaderType.FragmentShader,
        Pattern: @"float getBrightnessFromShadowMap\(\) {",
        Patch: """
        float getTerrainShadows() {

            #ifdef CS_ISSTANDARD

            if (skyShaded > 0) return 1.0;

            #endif

            #ifdef CS_FRAGMENTTERRAINSHADOWS

            // Only calculate the shadow position in the fragment shader when position isn't available in vsh
            float distanceFromOrigin = length(FETCHREPLACE0);
            int terrainShadowIdx = distanceFromOrigin <= splitEdges[0]? 0
                : distanceFromOrigin <= splitEdges[1]? 1
                : distanceFromOrigin <= splitEdges[2]? 2
                : 3;
            terrainShadowIdx = min(terrainShadowIdx, cascadeCount);
            #endif

            if(terrainShadowIdx < 0) return 1.0;

            #ifdef CS_FRAGMENTTERRAINSHADOWS

            vec4 terrainShadowPos = (terrainShadowMatrixes[terrainShadowIdx] * vec4(FETCHREPLACE0.xyz, 1));

            float normalOffsetScale = normalOffsetPrecursor * shadowNormalOffsets[terrainShadowIdx];
            vec3 shadowOffset = FETCHREPLACE1.xyz * normalOffsetScale;
            vec2 offsetShadowPos = (terrainShadowMatrixes[terrainShadowIdx] * vec4(FETCHREPLACE0.xyz + shadowOffset, 1)).xy;

            terrainShadowPos.xy = offsetShadowPos.xy;

            #endif

            // Ignore if not on the texture
            vec2 onMap = step(vec2(0.0), terrainShadowPos.xy) * step(terrainShadowPos.xy, vec2(1.0));

            // sampler2DArrayShadow indexing is weird
            float shadow = 1.0;
            if(terrainShadowIdx < 2) 
            {
                shadow = onMap.x * onMap.y > 0? texture(terrainShadowNear, vec4(terrainShadowPos.xy, terrainShadowIdx % 2, terrainShadowPos.z)) : 1.0;
            } else {
                shadow = onMap.x * onMap.y > 0? texture(terrainShadowFar, vec4(terrainShadowPos.xy, terrainShadowIdx % 2, terrainShadowPos.z)) : 1.0;
            }
            shadow = max(shadow, terrainShadowsMax);

            float blendFactor = shadowCoordsFar.w;
            #if SHADOWQUALITY > 1
            blendFactor += shadowCoordsNear.w;
            #endif

            blendFactor *= dontMixWithBaseShadows;
            shadow = 1 - (1 - shadow) * shadowIntensity * smoothstep(1.0, SHADOWQUALITY > 1 ? 0.9 : 0.6, blendFactor);

            return shadow;
        }

        REPLACEWITHMATCHED

        """,
        Fetch: [
            @"in vec\d (worldPos|fWorldPos);[\r\n]",
            @"in vec3 (normal|fragNormal);[\r\n]"
        ]
    );

    internal static ShaderPatch s_fogandlight_fsh_terrainapply = new(
        Watermark: "fogandlight_fsh_terrainapply",
        Type: EnumShaderType.FragmentShader,
        Pattern: @"b = clamp\(b \+ blockBrightness, 0, 1\);[\r\n\s]+",
        Patch: """
                if (terrainshadowsEnabled > 0) b = min(b, getTerrainShadows());
                REPLACEWITHMATCHED

        """
    );
}

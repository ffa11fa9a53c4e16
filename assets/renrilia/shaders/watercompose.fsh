// Water compose: blends the reflected scene (SSR hits) and sky, the sun highlight and, from below, the murky water onto the scene.
#version 330 core
#include watercommon.ash

in vec2 uv;

uniform sampler2DArray gBufferIn;
uniform sampler2D cameraDepth;
uniform sampler2D mainColor;
uniform sampler2D glowColor;
uniform samplerCube skyCubeMap;
uniform sampler2DShadow shadowMapFar;
uniform float skyboxReflectionsEnabled;
// Camera space to world axes, and to the far shadow map
uniform mat4 invModelViewMatrix;
uniform mat4 cstoshadowMatrix;
uniform mat4 pixelMVPMatrix;
uniform float reflectionStrength;
uniform float daylight;
uniform vec3 sunColor;
uniform vec3 sunPosition;
uniform vec3 waterMurkinessColor;
uniform float cameraUnderwater;
uniform float viewDistance;
uniform ivec2 screenSize;

layout(location = 0) out vec4 outColor;

void main()
{
    vec2 texUv = gl_FragCoord.xy / vec2(screenSize);
    vec4 normal = texture(gBufferIn, vec3(texUv, 1.0));
    float depth = waterDepth(texture(gBufferIn, vec3(texUv, 0.0)));
    // No water here, or terrain in front of it
    if (normal.xyz == vec3(0.0) || linearDepth(pixelMVPMatrix, texture(cameraDepth, texUv).r) < depth - 0.1) discard;

    vec3 viewDir = normalize(csPosition(texUv, depth));
    vec3 n = normalize(normal.xyz);
    vec3 reflected = mat3(invModelViewMatrix) * reflect(viewDir, n);
    vec4 hit = texture(gBufferIn, vec3(texUv, 2.0));
    // Glowing surfaces reflect brighter
    vec3 scene = texture(mainColor, hit.xy).rgb * (1.0 + texture(glowColor, hit.xy).r);
    // Schlick's Fresnel for water (F0 0.02): grazing views reflect most
    float cosTheta = max(dot(-viewDir, n), 0.0);
    float fresnel = 0.02 + 0.98 * pow(1.0 - cosTheta, 5.0);

    // Without the cube map a plain day sky, paler towards the horizon
    vec3 sky = skyboxReflectionsEnabled > 0.5 ? texture(skyCubeMap, reflected).rgb : mix(vec3(0.65, 0.75, 0.85), vec3(0.3, 0.5, 0.85), clamp(reflected.y, 0.0, 1.0)) * daylight;
    vec4 shadowCoord = cstoshadowMatrix * vec4(csPosition(texUv, depth), 1.0);
    float sunLit = texture(shadowMapFar, shadowCoord.xyz / shadowCoord.w) * step(0.0, sunPosition.y);
    vec3 sunHighlight = sunColor * sunLit * (4.0 * pow(max(dot(normalize(reflected), normalize(sunPosition)), 0.0), 300.0) + normal.a);
    vec3 colour = mix(sky, scene, hit.z) + sunHighlight;
#if CS_UNDERWATER_ENABLED > 0
    if (cameraUnderwater > 0.5)
    {
        // From below, light past the critical angle (48.6 degrees) is reflected whole: the water
        // below, seen through its murk, where SSR found nothing
        colour = mix(waterMurkinessColor * daylight, scene, hit.z);
        fresnel = cosTheta < 0.66 ? 1.0 : fresnel;
    }
#endif
    // Reflections fade into the fog towards the view distance
    float fade = 1.0 - smoothstep(0.8 * viewDistance, viewDistance, depth);
    outColor = vec4(colour, clamp(fresnel * reflectionStrength * fade, 0.0, 1.0));
}

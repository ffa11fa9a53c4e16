// Stand-in for the game's include fogandlight.fsh: shadow map, light and fog per fragment.
// SHADOWQUALITY comes from the game's prefix: 0 no shadow map, 1 the far map, 2 also the near one.
in vec4 worldPos;
in vec3 normal;
in float fogAmount;
in vec4 shadowCoordsNear;
in vec4 shadowCoordsFar;
in vec3 blockLight;

uniform vec4 rgbaFogIn;
uniform vec3 rgbaAmbientIn;
uniform float shadowIntensity;
#if SHADOWQUALITY > 0
uniform sampler2DShadow shadowMapFar;
uniform sampler2DShadow shadowMapNear;
#endif

float getBrightnessFromShadowMap() {
    float b = 1.0;
#if SHADOWQUALITY > 0
    if (shadowCoordsFar.w > 0) b = texture(shadowMapFar, shadowCoordsFar.xyz);
#endif
#if SHADOWQUALITY > 1
    if (shadowCoordsNear.w > 0) b = min(b, texture(shadowMapNear, shadowCoordsNear.xyz));
#endif
    return 1.0 - (1.0 - b) * shadowIntensity;
}

vec4 applyFog(vec4 color)
{
    color.rgb = mix(color.rgb, rgbaFogIn.rgb, fogAmount * rgbaFogIn.a);
    return color;
}

// Shadowed parts fall to the ambient light unless a light block brightens them.
vec4 applyFogAndShadow(vec4 color)
{
    float b = getBrightnessFromShadowMap();
    float blockBrightness = max(blockLight.r, max(blockLight.g, blockLight.b));
    b = clamp(b + blockBrightness, 0, 1);
    color.rgb *= mix(rgbaAmbientIn, vec3(1.0), b);
    return applyFog(color);
}

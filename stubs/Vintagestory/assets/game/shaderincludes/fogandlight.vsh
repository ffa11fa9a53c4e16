// Stand-in for the game's include fogandlight.vsh: per-vertex fog, light and shadow-map coordinates.
uniform float fogDensityIn;
uniform float fogMinIn;
uniform mat4 toShadowMapSpaceMatrixNear;
uniform mat4 toShadowMapSpaceMatrixFar;

// worldPos: position relative to the camera, in world axes.
out vec4 worldPos;
out vec3 normal;
out float fogAmount;
out vec4 shadowCoordsNear;
out vec4 shadowCoordsFar;
out vec3 blockLight;

// w says how far inside the map the point is (1 inside, 0 at the rim), so shadows fade out there.
vec4 toShadowCoords(mat4 toShadowMap)
{
    vec4 c = toShadowMap * worldPos;
    vec2 rim = abs(c.xy * 2.0 - 1.0);
    c.w = 1.0 - smoothstep(0.9, 1.0, max(rim.x, rim.y));
    return c;
}

// Call once worldPos is set; cameraPos is worldPos in view space.
void calcFogAndLight(vec4 cameraPos, vec3 light)
{
    fogAmount = clamp(fogMinIn + 1.0 - exp(-fogDensityIn * length(cameraPos.xyz)), 0.0, 1.0);
    blockLight = light;
    shadowCoordsNear = toShadowCoords(toShadowMapSpaceMatrixNear);
    shadowCoordsFar = toShadowCoords(toShadowMapSpaceMatrixFar);
}

// Stand-in for the game's shader chunkliquid.vsh: water and lava surfaces of terrain chunks.
#version 330 core
#include vertexflagbits.ash
#include fogandlight.vsh

layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec4 rgbaLightIn;
layout(location = 3) in int renderFlagsIn;
// Low byte temperature, next byte rainfall; 0 for liquids without a climate tint
layout(location = 4) in int colormapData;
layout(location = 5) in int waterFlagsIn;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform vec3 origin;
uniform vec3 playerpos;

out vec2 uv;
// xy: where in the climate colour map the tint comes from, z: how much of it applies
out vec3 colorMapUv;
flat out int skyExposed;

// It gets colder above sea level, and frostable surfaces lean to the cold end.
void calcColorMapUvs(int data, vec4 absPos, float sunLight, bool frostable)
{
    float temperature = float(data & 255) / 255.0 - max(absPos.y - 110.0, 0.0) / 400.0;
    if (frostable) temperature -= 0.1;
    colorMapUv = vec3(clamp(temperature, 0.0, 1.0), float((data >> 8) & 255) / 255.0, data == 0 ? 0.0 : sunLight);
}

void main(void)
{
    vec4 truePos = vec4(vertexPositionIn + origin, 1.0);
    worldPos = truePos;
    vec4 cameraPos = modelViewMatrix * worldPos;
    gl_Position = projectionMatrix * cameraPos;
    uv = uvIn;
    skyExposed = (waterFlagsIn & LiquidSkyExposedBitMask) != 0 ? 1 : 0;
    normal = unpackNormal(renderFlagsIn);
    calcFogAndLight(cameraPos, rgbaLightIn.rgb);
    calcColorMapUvs(colormapData, truePos + vec4(playerpos, 1), rgbaLightIn.a, false);
}

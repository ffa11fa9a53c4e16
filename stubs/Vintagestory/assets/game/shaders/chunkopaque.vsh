// Stand-in for the game's shader chunkopaque.vsh: opaque blocks of terrain chunks.
#version 330 core
#include vertexflagbits.ash
#include fogandlight.vsh

layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec4 rgbaLightIn;
layout(location = 3) in int renderFlagsIn;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
// Chunk origin relative to the camera
uniform vec3 origin;

out vec2 uv;

void main(void)
{
    worldPos = vec4(vertexPositionIn + origin, 1.0);
    vec4 cameraPos = modelViewMatrix * worldPos;
    gl_Position = projectionMatrix * cameraPos;
    uv = uvIn;
    normal = unpackNormal(renderFlagsIn);
    calcFogAndLight(cameraPos, rgbaLightIn.rgb);
}

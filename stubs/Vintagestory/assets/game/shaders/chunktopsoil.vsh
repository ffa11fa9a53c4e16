// Stand-in for the game's shader chunktopsoil.vsh: grass-topped soil of terrain chunks, with a grass overlay uv.
#version 330 core
#include vertexflagbits.ash
#include fogandlight.vsh

layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec4 rgbaLightIn;
layout(location = 3) in int renderFlagsIn;
layout(location = 4) in vec2 uv2In;
out vec2 uv2;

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
    uv2 = uv2In;
    normal = unpackNormal(renderFlagsIn);
    calcFogAndLight(cameraPos, rgbaLightIn.rgb);
}

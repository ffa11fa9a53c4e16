// Stand-in for the game's shader instanced.vsh: one mesh drawn many times, each instance by its own matrix.
#version 330 core
#include vertexflagbits.ash
#include fogandlight.vsh

layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in int flags;
// Per instance: its light and its placement relative to the camera (locations 4-7)
layout(location = 3) in vec4 rgbaLightIn;
layout(location = 4) in mat4 instanceMatrix;

uniform mat4 projectionMatrix;
uniform mat4 viewMatrix;

out vec2 uv;

void main(void)
{
    worldPos = instanceMatrix * vec4(vertexPositionIn, 1.0);
    vec4 cameraPos = viewMatrix * worldPos;
    gl_Position = projectionMatrix * cameraPos;
    uv = uvIn;
    vec4 normalv = instanceMatrix * vec4(unpackNormal(flags), 0.0);
    normal = normalv.xyz;
    calcFogAndLight(cameraPos, rgbaLightIn.rgb);
}

// Stand-in for the game's shader standard.vsh: general meshes (items, block entities) placed by a model matrix.
#version 330 core
#include vertexflagbits.ash
#include fogandlight.vsh

layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec4 rgbaLightIn;
layout(location = 3) in int flags;

uniform mat4 projectionMatrix;
uniform mat4 viewMatrix;
// Places the mesh relative to the camera
uniform mat4 modelMatrix;

out vec2 uv;

void main(void)
{
    worldPos = modelMatrix * vec4(vertexPositionIn, 1.0);
    vec4 cameraPos = viewMatrix * worldPos;
    gl_Position = projectionMatrix * cameraPos;
    uv = uvIn;
    vec4 normalv = modelMatrix * vec4(unpackNormal(flags), 0.0);
    normal = normalv.xyz;
    calcFogAndLight(cameraPos, rgbaLightIn.rgb);
}

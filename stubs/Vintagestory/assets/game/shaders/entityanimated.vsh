// Stand-in for the game's shader entityanimated.vsh: entity meshes moved by their animated elements.
#version 330 core
#include fogandlight.vsh

layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec3 normalIn;
layout(location = 3) in int elementIndexIn;

uniform mat4 projectionMatrix;
uniform mat4 viewMatrix;
uniform mat4 modelMatrix;
// Current pose of each element of the shape
uniform mat4 elementTransforms[32];
// The whole entity shares the light at its position
uniform vec4 rgbaLightIn;

out vec2 uv;

void main(void)
{
    mat4 model = modelMatrix * elementTransforms[elementIndexIn];
    worldPos = model * vec4(vertexPositionIn, 1.0);
    vec4 cameraPos = viewMatrix * worldPos;
    gl_Position = projectionMatrix * cameraPos;
    uv = uvIn;
    vec4 normalv = model * vec4(normalIn, 0.0);
    normal = normalv.xyz;
    calcFogAndLight(cameraPos, rgbaLightIn.rgb);
}

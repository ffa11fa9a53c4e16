// Stand-in for the game's shader celestialobject.vsh: the sun and moon quads.
#version 330 core
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;

uniform mat4 projectionMatrix;
uniform mat4 viewMatrix;
uniform mat4 modelMatrix;
// 0-255, how much the body glows
uniform int extraGlow;

out vec2 uv;
out float glowLevel;

void main(void)
{
    vec4 worldPos = modelMatrix * vec4(vertexPositionIn, 1.0);
    gl_Position = projectionMatrix * viewMatrix * worldPos;
    uv = uvIn;
    glowLevel = extraGlow / 255.0;
}

// Fullscreen quad for the water normals pass.
#version 330 core
layout(location = 0) in vec3 vertexPositionIn;

out vec2 uv;

void main(void)
{
    uv = vertexPositionIn.xy * 0.5 + 0.5;
    gl_Position = vec4(vertexPositionIn.xy, 0.0, 1.0);
}

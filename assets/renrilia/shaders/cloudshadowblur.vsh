#version 330 core
// Fullscreen quad for the cloud shadow blur passes.
layout(location = 0) in vec3 vertexPositionIn;
out vec2 uv;

void main()
{
    gl_Position = vec4(vertexPositionIn.xy, 0.0, 1.0);
    uv = vertexPositionIn.xy * 0.5 + 0.5;
}

// Stand-in for FluffyClouds' shader cloudvolumetric.vsh: a fullscreen quad for the cloud ray march.
#version 330 core
layout(location = 0) in vec2 p;

out vec2 uv;
out vec2 ndc;

void main(void)
{
    gl_Position = vec4(p, 0.0, 1.0);
    uv = p * 0.5 + 0.5;
    ndc = p;
}

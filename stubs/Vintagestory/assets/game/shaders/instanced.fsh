#version 330 core
// Stand-in for the game's shader instanced.fsh: textured instances.
in vec2 uv;
uniform sampler2D tex;
out vec4 outColor;
#include fogandlight.fsh

void main()
{
    vec4 texColor = texture(tex, uv);
    if (texColor.a < 0.5) discard;
    outColor = applyFogAndShadow(texColor);
}

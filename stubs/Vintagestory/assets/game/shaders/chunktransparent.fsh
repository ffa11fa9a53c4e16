#version 330 core
// Stand-in for the game's shader chunktransparent.fsh: see-through blocks, drawn order-independent.
in vec2 uv;
uniform sampler2D terrainTex;
#include oit.fsh
#include fogandlight.fsh

void main()
{
    vec4 texColor = texture(terrainTex, uv);
    if (texColor.a < 0.005) discard;
    drawPixel(applyFogAndShadow(texColor), 1.0);
}

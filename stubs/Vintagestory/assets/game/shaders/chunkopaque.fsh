#version 330 core
// Stand-in for the game's shader chunkopaque.fsh: opaque blocks of terrain chunks.
in vec2 uv;
uniform sampler2D terrainTex;
out vec4 outColor;
#include fogandlight.fsh

void main()
{
    vec4 texColor = texture(terrainTex, uv);
    if (texColor.a < 0.5) discard;
    outColor = applyFogAndShadow(texColor);
}

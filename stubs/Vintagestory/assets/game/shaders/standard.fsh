#version 330 core
// Stand-in for the game's shader standard.fsh: general meshes; sky-shaded ones skip the shadow map.
in vec2 uv;
uniform sampler2D tex;
uniform int skyShaded;
out vec4 outColor;
#include fogandlight.fsh

void main()
{
    vec4 texColor = texture(tex, uv);
    if (texColor.a < 0.01) discard;
    outColor = skyShaded > 0 ? applyFog(texColor) : applyFogAndShadow(texColor);
}

#version 330 core
// Stand-in for the game's shader particlescube.fsh: plain coloured cube particles.
in vec4 rgba;
out vec4 outColor;
#include fogandlight.fsh

void main()
{
    outColor = applyFogAndShadow(rgba);
}

#version 330 core
// Stand-in for the game's shader chunktopsoil.fsh: soil with the grass overlay blended over it.
in vec2 uv;
in vec2 uv2;
uniform sampler2D terrainTex;
out vec4 outColor;
#include fogandlight.fsh

void main()
{
    vec4 texColor = texture(terrainTex, uv);
    vec4 grass = texture(terrainTex, uv2);
    texColor.rgb = mix(texColor.rgb, grass.rgb, grass.a);
    outColor = applyFogAndShadow(texColor);
}

#version 330 core
// Stand-in for the game's shader entityanimated.fsh: textured entity meshes.
in vec2 uv;
uniform sampler2D entityTex;
out vec4 outColor;
#include fogandlight.fsh

void main()
{
    vec4 texColor = texture(entityTex, uv);
    if (texColor.a < 0.5) discard;
    outColor = applyFogAndShadow(texColor);
}

// Stand-in for the game's shader celestialobject.fsh: the sun and moon, tinted while under water.
#version 330 core
in vec2 uv;
in float glowLevel;

uniform sampler2D tex;
uniform float dayLight;
// 0 above water, 1 with the camera fully under it
uniform float playerUnderwater;
// rgb: colour of the water, a: how murky it is
uniform vec4 underwaterTint;

layout(location = 0) out vec4 outColor;
layout(location = 1) out vec4 outGlow;

float getSkyMurkiness()
{
    return playerUnderwater * underwaterTint.a;
}

vec3 applyUnderwaterEffects(vec3 color, float murkiness)
{
    return mix(color, underwaterTint.rgb, murkiness);
}

void main()
{
    vec4 texColor = texture(tex, uv);
    // The bodies look paler against the bright day sky
    outColor = vec4(texColor.rgb, texColor.a * (1.0 - 0.3 * dayLight));
    outGlow = vec4(glowLevel * texColor.a, 0.0, 0.0, texColor.a);
    float murkiness=getSkyMurkiness();
    outColor.rgb = applyUnderwaterEffects(outColor.rgb, murkiness);
}

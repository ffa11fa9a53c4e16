// Stand-in for the game's shader nightsky.fsh: stars from a cube map, fading out by day.
#version 330 core
in vec3 skyDir;

uniform samplerCube ctex;
uniform float dayLight;
uniform vec4 rgbaFogIn;
uniform float fogMinIn;

layout(location = 0) out vec4 outColor;
layout(location = 1) out vec4 outGlow;

void main()
{
    vec4 skyCol = texture(ctex, skyDir);
    // Towards the horizon the stars sink into the fog
    float fog = clamp(max(fogMinIn, 1.0 - 4.0 * normalize(skyDir).y), 0.0, 1.0);
    skyCol.rgb = mix(skyCol.rgb, rgbaFogIn.rgb, fog);
    skyCol.a = max(0.0, 1 - 2*(dayLight - 0.05));
    outColor = skyCol;
    outGlow = vec4(0.0, 0.0, 0.0, skyCol.a);
}

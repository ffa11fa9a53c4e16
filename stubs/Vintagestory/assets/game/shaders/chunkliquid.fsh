#version 330 core
// Stand-in for the game's shader chunkliquid.fsh: water and lava surfaces, drawn order-independent.
in vec2 uv;
in vec3 colorMapUv;
flat in int skyExposed;
uniform sampler2D terrainTex;
uniform sampler2D colorMap;
uniform float waterStillCounter;
uniform vec3 lightPosition;
#include oit.fsh
#include fogandlight.fsh

vec2 droplethash3( vec2 p )
{
    vec3 q = fract(p.xyx * vec3(0.1031, 0.1030, 0.0973));
    q += dot(q, q.yzx + 33.33);
    return fract((q.xx + q.yz) * q.zy);
}

// Rain rings: one per cell, spreading from a random point, restarting every counter unit.
float dropletnoise(vec2 p)
{
    p *= 32.0;
    vec2 h = droplethash3(floor(p));
    float t = fract(waterStillCounter + h.x);
    float ring = abs(length(fract(p) - h) - t * 0.5);
    return (1.0 - t) * max(0.0, 1.0 - ring * 20.0) * 0.2;
}

void main()
{
    vec4 texColor = texture(terrainTex, uv);
    texColor.rgb = mix(texColor.rgb, texColor.rgb * texture(colorMap, colorMapUv.xy).rgb, colorMapUv.z);
    float spec = pow(max(dot(reflect(normalize(worldPos.xyz), normalize(normal)), normalize(lightPosition)), 0.0), 64.0);

    // Droplet noise
    float f = 0;
    if (skyExposed > 0) {
        f = dropletnoise(uv);
    }

    // Specular reflection
#if SHADOWQUALITY == 0
    f += spec;
#else
    f += spec * getBrightnessFromShadowMap();
#endif
    texColor.rgb *= 1 + f;

    texColor = applyFogAndShadow(texColor);
    float accuWeight = 1.0;
    drawPixel(texColor, accuWeight);
}

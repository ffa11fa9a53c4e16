// Stand-in for the game's shader particlescube.vsh: small cube particles, one instance each.
#version 330 core
#include vertexflagbits.ash
#include fogandlight.vsh

// Per vertex: a corner of a unit cube centred on 0, and its face's flags
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in int flags;
// Per particle: xyz position relative to the camera, w size; colour; light
layout(location = 2) in vec4 particlePosIn;
layout(location = 3) in vec4 rgbaIn;
layout(location = 4) in vec4 rgbaLightIn;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;

out vec4 rgba;

void main(void)
{
    worldPos = vec4(particlePosIn.xyz + vertexPositionIn * particlePosIn.w, 1.0);
    vec4 cameraPos = modelViewMatrix * worldPos;
    gl_Position = projectionMatrix * cameraPos;
    rgba = rgbaIn;
    normal = unpackNormal(flags);
    calcFogAndLight(cameraPos, rgbaLightIn.rgb);
}

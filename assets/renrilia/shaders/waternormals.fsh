// Water normals pass: waves and rain ripples on the pixels the liquid shader marked, into G-buffer layer 1.
#version 330 core
#include watercommon.ash

in vec2 uv;

uniform sampler2DArray gBufferIn;
uniform float wavesEnabled;
uniform float time;
uniform vec3 sunPosition;
uniform float dropletIntensity;
uniform float cameraUnderwater;
// Camera position in blocks, wrapped every 64 blocks
uniform vec2 wsWaveRegion;
uniform mat4 modelViewMatrix;
uniform mat4 invMVMatrix;
uniform mat4 invTransMVMatrix;

// rgb: camera-space normal, a: sun glitter; all 0 where there is no water to reflect in
layout(location = 0) out vec4 outNormal;

const float TAU = 6.2831853;

// Travelling waves whose wave vectors are whole multiples of 2pi/64, so they repeat every 64 blocks.
float waveHeight(vec2 p)
{
    vec2 k = p * TAU / 64.0;
    float h = 0.05 * sin(dot(k, vec2(5.0, 3.0)) + time * 1.3)
            + 0.03 * sin(dot(k, vec2(-2.0, 6.0)) + time * 1.7)
            + 0.015 * sin(dot(k, vec2(9.0, -4.0)) + time * 2.9);
    return h * wavesEnabled;
}

float hash(vec2 p)
{
    return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);
}

// One ring per block-sized cell, spreading from a random point and restarting every second.
float dropletHeight(vec2 p)
{
    vec2 cell = floor(p);
    vec2 centre = vec2(hash(cell), hash(cell + 17.0));
    float t = fract(time + hash(cell + 43.0));
    float ring = length(p - cell - centre) - t;
    return dropletIntensity * 0.01 * (1.0 - t) * sin(ring * 40.0) * max(0.0, 1.0 - abs(ring) * 8.0);
}

float surfaceHeight(vec2 p, float skyExposed)
{
    return waveHeight(p) + skyExposed * dropletHeight(p * 2.0);
}

void main()
{
    vec4 liquid = texture(gBufferIn, vec3(uv, 0.0));
    outNormal = vec4(0.0);
    if (liquid.a == 0.0) return;
#if CS_UNDERWATER_ENABLED == 0
    if (cameraUnderwater > 0.5) return;
#endif

    vec3 csPos = csPosition(uv, waterDepth(liquid));
    vec2 p = (invMVMatrix * vec4(csPos, 1.0)).xz + wsWaveRegion;
    float skyExposed = liquid.a > 0.0 ? 1.0 : 0.0;
    const float e = 0.05;
    float h = surfaceHeight(p, skyExposed);
    vec3 wsNormal = normalize(vec3(h - surfaceHeight(p + vec2(e, 0.0), skyExposed), e, h - surfaceHeight(p + vec2(0.0, e), skyExposed)));
    // Seen from below the surface faces down
    if (cameraUnderwater > 0.5) wsNormal = -wsNormal;
    vec3 normal = normalize(mat3(invTransMVMatrix) * wsNormal);

    // Small bright sparks where a wave mirrors the sun straight into the camera
    vec3 sunDir = normalize(mat3(modelViewMatrix) * sunPosition);
    float glitter = pow(max(dot(reflect(normalize(csPos), normal), sunDir), 0.0), 800.0) * step(0.0, sunPosition.y);
    outNormal = vec4(normal, glitter);
}

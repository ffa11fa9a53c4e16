#version 430 core
// Cloud shadow march: from each texel toward the sun through the cloud layer, stored as an exponential shadow map.
layout(local_size_x = 4, local_size_y = 4) in;
layout(binding = 1, rgba16f) readonly uniform image2D cloudmapMip;
layout(binding = 2, r16f) writeonly uniform image2D cloudShadowMarch;
uniform vec3 sunPosition;
uniform int cloudmapMipSize;
uniform int shadowmapSize;
uniform int mapSizeScaleFactor;
// Depth = (cloudStart + ray distance below the plane under the clouds) / cloudRange, as the lit shaders compute it
uniform float cloudStart;
uniform float cloudRange;
uniform float cloudshadowK;
#include cloudshadowmip.glsl // mip layout

// The layer spans the second tile above the plane, which lies one tile under the cloud base
const float LayerBase = 1.0, LayerTop = 2.0;
const float Extinction = 3.0; // per tile of ray through density 1
const int Steps = 16, MaxIterations = 64;

// Height gained until the ray leaves the level's block around p; the last block of a map whose
// length isn't a multiple of 4 is cut at the map's edge.
float blockExit(vec2 p, vec2 drift, int level, float size)
{
    float b = float(1 << 2 * level);
    vec2 lo = floor(p / b) * b, hi = min(lo + b, vec2(size));
    vec2 t = mix(p - lo, hi - p, step(0.0, drift)) / max(abs(drift), 1e-6);
    return min(t.x, t.y) + 1e-3;
}

void main()
{
    ivec2 id = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(id, ivec2(shadowmapSize)))) return;
    float size = float(shadowmapSize / mapSizeScaleFactor);
    vec3 sun = normalize(sunPosition);
    float perHeight = 1.0 / max(sun.y, 0.01);  // ray length per tile of height
    vec2 drift = sun.xz * perHeight;          // sideways tiles per tile of height
    vec2 origin = (vec2(id) + 0.5) / float(mapSizeScaleFactor);

    // m sums, for the light each step takes out, exp(K * that step's depth): receivers above a step
    // keep its light, receivers below lose it, as exp(-K * receiver depth) * m tells once clamped.
    float h = LayerBase, transmit = 1.0, m = 0.0;
    for (int i = 0; i < MaxIterations && h < LayerTop; i++)
    {
        // The cloud map wraps, so the ray does too.
        vec2 p = mod(origin + drift * h, size);
        ivec2 tile = ivec2(p);
        if (mipDensity(tile >> 4, 2) == 0.0) { h += blockExit(p, drift, 2, size); continue; }
        if (mipDensity(tile >> 2, 1) == 0.0) { h += blockExit(p, drift, 1, size); continue; }
        float next = min(h + (LayerTop - LayerBase) / Steps, LayerTop);
        float after = transmit * exp(-mipDensity(tile, 0) * Extinction * (next - h) * perHeight);
        float depth = clamp((cloudStart - 0.5 * (h + next) * perHeight) / cloudRange, 0.0, 1.0);
        m += (transmit - after) * exp(cloudshadowK * depth);
        transmit = after;
        h = next;
    }
    // Light through the whole layer reaches every receiver, the deepest at depth 1 included.
    imageStore(cloudShadowMarch, id, vec4(m + transmit * exp(cloudshadowK)));
}

// Stand-in for FluffyClouds' shader cloudvolumetric.fsh: marches each view ray through the cloud layer.
#version 330 core
in vec2 uv;
in vec2 ndc;

// Clip space to camera-relative world space
uniform mat4 invMvpMatrix;
// r: cloud density of each map tile
uniform sampler2D cloudMap;
// Camera position in blocks from the map's corner, y from the cloud base
uniform vec3 cloudOffset;
// Blocks per map tile
uniform float cloudTileSize;

const float CloudThickness = 48.0;
const int Steps = 16;

layout(location = 0) out vec4 outAccu;
layout(location = 1) out vec4 outReveal;

float luma(vec3 c) { return dot(c, vec3(0.299, 0.587, 0.114)); }

// Noise below one colour step hides banding in the thin far clouds
vec4 dither(vec4 colour, float depth){
    float n = fract(sin(dot(uv, vec2(12.9898, 78.233))) * 43758.5453);
    return colour + (n - 0.5) * depth / 255.0;
}

void drawPixel(vec4 colour)
{
    outAccu = vec4(colour.rgb * colour.a, colour.a);
    outReveal = vec4(colour.a);
}

void main()
{
    vec4 far = invMvpMatrix * vec4(ndc, 1.0, 1.0);
    vec3 dir = normalize(far.xyz / far.w);
    // Where the ray enters and leaves the layer between the cloud base and its top
    float t0 = -cloudOffset.y / dir.y, t1 = (CloudThickness - cloudOffset.y) / dir.y;
    float tIn = max(min(t0, t1), 0.0), tOut = max(t0, t1);
    if (tOut <= tIn) discard;

    float density = 0.0;
    vec2 mapSize = vec2(textureSize(cloudMap, 0)) * cloudTileSize;
    for (int i = 0; i < Steps; i++) {
        vec3 pos = cloudOffset + dir * mix(tIn, tOut, (i + 0.5) / Steps);
        density += texture(cloudMap, pos.xz / mapSize).r;
    }
    float alpha = 1.0 - exp(-density * (tOut - tIn) / Steps * 0.05);
    vec4 colour = dither(vec4(vec3(1.0), alpha), clamp(tIn / 1000.0, 0.0, 1.0));
    drawPixel(colour);
}

// Shared by the water passes: reading the G-buffer and placing pixels in camera space.
uniform vec2 halfSizeNearPlane;

// Layer 0 (from the liquid shader): rgb view vector scaled to |y| = 1, a camera-space depth signed
// by sky exposure. Under additive OIT blending each water layer adds 1 to |y|, so this averages.
float waterDepth(vec4 liquidData)
{
    return abs(liquidData.a) / max(abs(liquidData.y), 1.0);
}

// Camera-space position of the pixel at uv, depth units along the view axis.
vec3 csPosition(vec2 uv, float depth)
{
    return vec3((uv * 2.0 - 1.0) * halfSizeNearPlane, -1.0) * depth;
}

// Camera-space distance of a depth-buffer value, from the z and w rows of a perspective
// projection (a pixel matrix in front leaves those rows alone).
float linearDepth(mat4 projection, float bufferDepth)
{
    return projection[3][2] / (bufferDepth * 2.0 - 1.0 + projection[2][2]);
}

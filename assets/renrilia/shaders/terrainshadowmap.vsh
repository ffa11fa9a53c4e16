// Terrain shadow map: every voxel cell of the culled chunks is a point in its cascade's map layer.
#version 460 core
#extension GL_ARB_shader_viewport_layer_array : require
#include vsrchunks.glsl

layout(std430, binding = 3) readonly buffer VsrRecords { ChunkUniformData records[]; };
layout(std430, binding = 6) readonly buffer VsrBricks { uint voxels[]; };
uniform mat4 cascadeMatrixes[4];
uniform ivec2 mapSizes;

void main() {
    uint cascade = uint(gl_BaseInstance) & 3u;
    ChunkUniformData chunk = records[gl_BaseInstance >> 2];
    float size = vsrCellSize(chunk);
    vec3 center = intBitsToFloat(chunk.origin.xyz) + vsrCellCorner(voxels[gl_VertexID]) + 0.5 * size;
    gl_Position = cascadeMatrixes[cascade] * vec4(center, 1.0);
    gl_Layer = int(cascade & 1u);
    // Texels across the cell's diagonal (sqrt 3 of its edge), so the square covers the cube's shadow.
    gl_PointSize = 1.7321 * size * cascadeMatrixes[cascade][0][0] * 0.5 * float(cascade < 2u ? mapSizes.x : mapSizes.y);
}

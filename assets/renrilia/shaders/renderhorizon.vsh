// Horizon voxel sprites: every voxel cell of the culled chunks is a point covering its cell on screen.
#version 460 core
#include vsrchunks.glsl

layout(std430, binding = 3) readonly buffer VsrRecords { ChunkUniformData records[]; };
layout(std430, binding = 6) readonly buffer VsrBricks { uint voxels[]; };
uniform mat4 mvpMatrix;
uniform dvec3 cameraToOrigin;
uniform vec2 viewSize;

flat out vec3 cellMin;
flat out float cellSize;

void main() {
    ChunkUniformData chunk = records[gl_BaseInstance >> 2];
    uint voxel = voxels[gl_VertexID];
    cellSize = vsrCellSize(chunk);
    cellMin = intBitsToFloat(chunk.origin.xyz) + vsrCellCorner(voxel);
    vec3 toCamera = vec3(cameraToOrigin) - (cellMin + 0.5 * cellSize);
    // Face bits 0-5 (north, east, south, west, up, down) from bit 26: a cell whose camera-facing
    // faces are all covered by neighbours hides behind them, so it is moved out of the clip volume.
    uint facing = (toCamera.x > 0.0 ? 2u : 8u) | (toCamera.y > 0.0 ? 16u : 32u) | (toCamera.z > 0.0 ? 4u : 1u);
    gl_Position = ((voxel >> 26) & facing) == 0u ? vec4(0.0, 0.0, 2.0, 1.0) : mvpMatrix * vec4(cellMin + 0.5 * cellSize, 1.0);
    // Pixels across the cell's bounding sphere; the length of the matrix's y row is the projection's y scale.
    gl_PointSize = 0.8661 * cellSize * length(vec3(mvpMatrix[0][1], mvpMatrix[1][1], mvpMatrix[2][1])) * viewSize.y / gl_Position.w;
}

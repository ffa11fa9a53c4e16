// Voxel sprite chunk layouts (GpuStructs.cs), shared by the culling pass and the sprite draws.

// In the chunk pool (SSBO 1) origin.xyz is the chunk's world block origin and origin.w its
// RegisteredEffects bits. The culling pass copies the record of each chunk it keeps to its pool
// slot in SSBO 3 with origin.xyz replaced by the camera-relative origin as float bits, and points
// every command's base instance at slot * 4 + target (the cascade; 0 for the horizon).
// lod: the loaded level, its voxel count, its four brick indices as 16-bit halves (low first).
struct ChunkUniformData { ivec4 origin; uvec4 lod; };
struct DAICommand { uint count, instanceCount, first, baseInstance; };

uint vsrBrick(ChunkUniformData chunk, uint i) { return ((i < 2u ? chunk.lod.z : chunk.lod.w) >> (16u * (i & 1u))) & 0xFFFFu; }
// Cell edge in blocks: 32 at level 0 down to 1 at level 5.
float vsrCellSize(ChunkUniformData chunk) { return float(32u >> chunk.lod.x); }
// A packed voxel (SSBO 6) holds the block index x + 32y + 1024z of its cell's corner in the low 15 bits.
vec3 vsrCellCorner(uint voxel) { return vec3(voxel & 31u, (voxel >> 5) & 31u, (voxel >> 10) & 31u); }

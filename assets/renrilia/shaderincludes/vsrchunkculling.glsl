// Culling pass over the chunk pool, one invocation per slot; VSR_TERRAINSHADOWS or VSR_HORIZON picks the targets.
layout(local_size_x = 64) in;

layout(std430, binding = 1) readonly buffer VsrChunkPool { ChunkUniformData pool[]; };
layout(std430, binding = 2) writeonly buffer VsrFeedback { uint feedback[]; };
layout(std430, binding = 3) writeonly buffer VsrRecords { ChunkUniformData records[]; };
layout(std430, binding = 4) writeonly buffer VsrCommands { DAICommand commands[]; };
layout(binding = 0, offset = 0) uniform atomic_uint commandCount;

uniform int effectRegistryBit;
uniform int feedbackEnabled;
uniform dvec3 playerWorldPos;
uniform dvec3 cameraWorldPos;
// Camera-relative planes (xyz.p + w >= 0 inside), two per matrix: left, top, right, bottom, near, far.
uniform mat2x4 frustumPlanes[3];

#ifdef VSR_TERRAINSHADOWS
// Cascades 2-3 go to the far map's commands, counted at byte offset 4.
layout(std430, binding = 5) writeonly buffer VsrFarCommands { DAICommand farCommands[]; };
layout(binding = 0, offset = 4) uniform atomic_uint farCommandCount;
uniform vec3 orthographicDir;
// Per cascade: its slice's near and far plane; its light box's four sides; its far depth along the light.
uniform mat2x4 slicePlanes[4];
uniform mat4 cullingPlanes[4];
uniform vec4 extraSlicePlane;
// 1 where a plane can cull casters: the light leaves it, so nothing wholly outside shadows inside.
uniform ivec2 frustumFacing;
uniform ivec4 ltrbFacings;
#endif

bool outside(vec4 plane, vec3 origin) {
    return dot(plane.xyz, origin + step(0.0, plane.xyz) * 32.0) + plane.w < 0.0;
}

#ifdef VSR_TERRAINSHADOWS
bool castsIntoCascade(vec3 origin, int cascade) {
    for (int i = 0; i < 4; i++) {
        if (outside(cullingPlanes[cascade][i], origin)) return false;
        if (ltrbFacings[i] != 0 && outside(frustumPlanes[i >> 1][i & 1], origin)) return false;
    }
    return !outside(vec4(-normalize(orthographicDir), extraSlicePlane[cascade]), origin)
        && (frustumFacing.x == 0 || !outside(slicePlanes[cascade][0], origin))
        && (frustumFacing.y == 0 || !outside(slicePlanes[cascade][1], origin));
}
#endif

void main() {
    uint slot = gl_GlobalInvocationID.x;
    if (slot >= pool.length()) return;
    ChunkUniformData chunk = pool[slot];
    if ((chunk.origin.w & effectRegistryBit) == 0) return;
    vec3 origin = vec3(dvec3(chunk.origin.xyz) - cameraWorldPos);
    uint targets = 0u, wanted = 0u;
#ifdef VSR_TERRAINSHADOWS
    // The nearest cascade taking the chunk picks its level: full voxels for the first, coarser after.
    for (int c = 3; c >= 0; c--) if (castsIntoCascade(origin, c)) { targets |= 1u << c; wanted = uint(5 - c); }
#else
    bool visible = true;
    for (int i = 0; i < 6; i++) visible = visible && !outside(frustumPlanes[i >> 1][i & 1], origin);
    if (visible) {
        // Full voxels up to 128 blocks from the player, then one level coarser each time the distance doubles.
        float away = float(distance(dvec3(chunk.origin.xyz) + 16.0lf, playerWorldPos));
        targets = 1u;
        wanted = uint(clamp(5 - int(log2(max(away / 64.0, 1.0))), 1, 5));
    }
#endif
    if (feedbackEnabled != 0) feedback[slot] = wanted;
    if (targets == 0u) return;

    records[slot] = ChunkUniformData(ivec4(floatBitsToInt(origin), chunk.origin.w), chunk.lod);
    uint bricks = min((chunk.lod.y + 1023u) / 1024u, 4u);
    for (uint target = 0u; target < 4u; target++) {
        if ((targets & (1u << target)) == 0u) continue;
        for (uint b = 0u; b < bricks; b++) {
            DAICommand command = DAICommand(min(chunk.lod.y - b * 1024u, 1024u), 1u, vsrBrick(chunk, b) * 1024u, slot * 4u + target);
#ifdef VSR_TERRAINSHADOWS
            if (target >= 2u) { farCommands[atomicCounterIncrement(farCommandCount)] = command; continue; }
#endif
            commands[atomicCounterIncrement(commandCount)] = command;
        }
    }
}

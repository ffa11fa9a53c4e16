// Stand-in for the game's include vertexflagbits.ash: what the bits of a vertex's flag ints mean.
// renderFlags: bits 15-26 hold the face normal, 4 bits an axis, each stored as value + 7.
#define NormalBitPos 15
// waterFlags of liquid vertices: bit 0 marks an animated surface.
#define LiquidSkyExposedBitMask (1 << 1)
#define LiquidIsLavaBitMask (1 << 2)

vec3 unpackNormal(int flags)
{
    ivec3 n = (ivec3(flags) >> ivec3(NormalBitPos, NormalBitPos + 4, NormalBitPos + 8)) & 15;
    return (vec3(n) - 7.0) / 7.0;
}

// Layout of the cloud map pyramid in the mip image, shared by the mip pass and the shadow march.
// Level n holds 4^n x 4^n tiles per texel and sits right of level n-1; the tallest map of the tier
// (3/4 of cloudmapMipSize) fills the height, its levels 1 + 1/4 + 1/16 of it fill the width.
int mipLevelSize(int size, int level) { return (size + (1 << 2 * level) - 1) >> 2 * level; }
ivec2 mipOrigin(int level)
{
    int h = cloudmapMipSize * 3 / 4;
    return ivec2(level == 0 ? 0 : level == 1 ? h : h + h / 4, 0);
}
float mipDensity(ivec2 texel, int level) { return imageLoad(cloudmapMip, mipOrigin(level) + texel).r; }

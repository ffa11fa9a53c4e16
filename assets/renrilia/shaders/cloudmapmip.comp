#version 430 core
// Cloud map max pyramid: level 0 the tile densities, levels 1 and 2 the max of 4x4 texels of the level below.
layout(local_size_x = 16, local_size_y = 16) in;
layout(binding = 0, rgba32f) readonly uniform image2D cloudmap;
layout(binding = 1, rgba16f) uniform image2D cloudmapMip;
uniform int cloudmapMipSize;
#include cloudshadowmip.glsl // mip layout

void main()
{
    ivec2 id = ivec2(gl_GlobalInvocationID.xy);
    int size = imageSize(cloudmap).x;
    // The first dispatch spans the whole mip image and reads the cloud map; the second, smaller one
    // builds level 2 from the finished level 1.
    if (gl_NumWorkGroups.x * gl_WorkGroupSize.x >= uint(cloudmapMipSize))
    {
        if (all(lessThan(id, ivec2(size)))) imageStore(cloudmapMip, id, vec4(imageLoad(cloudmap, id).r));
        if (any(greaterThanEqual(id, ivec2(mipLevelSize(size, 1))))) return;
        ivec2 end = min(id * 4 + 4, ivec2(size));
        float m = 0.0;
        for (int y = id.y * 4; y < end.y; y++)
            for (int x = id.x * 4; x < end.x; x++) m = max(m, imageLoad(cloudmap, ivec2(x, y)).r);
        imageStore(cloudmapMip, mipOrigin(1) + id, vec4(m));
    }
    else if (all(lessThan(id, ivec2(mipLevelSize(size, 2)))))
    {
        ivec2 end = min(id * 4 + 4, ivec2(mipLevelSize(size, 1)));
        float m = 0.0;
        for (int y = id.y * 4; y < end.y; y++)
            for (int x = id.x * 4; x < end.x; x++) m = max(m, mipDensity(ivec2(x, y), 1));
        imageStore(cloudmapMip, mipOrigin(2) + id, vec4(m));
    }
}

// Horizon voxel sprites: casts the fragment's ray into its cell's cube for the colour and depth of the face hit.
#version 460 core

uniform mat4 mvpMatrix;
uniform vec3 rayOrigin;
uniform vec2 viewSize;

flat in vec3 cellMin;
flat in float cellSize;
layout(location = 0) out vec4 outColor;

void main() {
    // The ray through this pixel from the camera: perpendicular to the two clip planes x = ndc.x w and y = ndc.y w.
    vec2 ndc = gl_FragCoord.xy / viewSize * 2.0 - 1.0;
    mat4 rows = transpose(mvpMatrix);
    vec3 dir = cross(rows[0].xyz - ndc.x * rows[3].xyz, rows[1].xyz - ndc.y * rows[3].xyz);
    dir *= sign(dot(dir, rows[3].xyz));

    vec3 t0 = (cellMin - rayOrigin) / dir, t1 = (cellMin + cellSize - rayOrigin) / dir;
    vec3 tMin = min(t0, t1), tMax = max(t0, t1);
    float tNear = max(max(tMin.x, tMin.y), tMin.z), tFar = min(min(tMax.x, tMax.y), tMax.z);
    if (tNear > tFar || tFar < 0.0) discard;

    vec4 clip = mvpMatrix * vec4(rayOrigin + dir * max(tNear, 0.0), 1.0);
    gl_FragDepth = clip.z / clip.w * 0.5 + 0.5;
    // The face hit is on the axis whose slab is entered last; tops lit fully, sides less, bottoms least.
    vec3 axis = step(tMin.yzx, tMin) * step(tMin.zxy, tMin);
    float light = dot(axis, vec3(0.8, dir.y < 0.0 ? 1.0 : 0.5, 0.65));
    outColor = vec4(vec3(0.42, 0.47, 0.36) * light, 1.0);
}

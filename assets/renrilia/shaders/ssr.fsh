// Screen-space reflections: marches each water pixel's reflected ray in pixel space against the opaque depth, into G-buffer layer 2.
#version 330 core
#include watercommon.ash

in vec2 uv;

uniform sampler2DArray gBufferIn;
uniform sampler2D cameraDepth;
uniform mat4 pixelProjectionMatrix;
uniform float stride;
// -1: the screen width
uniform float maxSteps;
// -1: twice the view distance
uniform float maxDistance;
uniform float viewDistance;
uniform float zNear;
uniform float cameraPitch;
uniform ivec2 screenSize;

// xy: uv of the reflected scene point, z: how much to trust it (0: no hit)
layout(location = 0) out vec4 outHit;

void main()
{
    outHit = vec4(0.0);
    vec4 normal = texture(gBufferIn, vec3(uv, 1.0));
    if (normal.xyz == vec3(0.0)) return;

    vec3 origin = csPosition(uv, waterDepth(texture(gBufferIn, vec3(uv, 0.0))));
    vec3 dir = reflect(normalize(origin), normalize(normal.xyz));
    float rayLength = maxDistance > 0.0 ? maxDistance : 2.0 * viewDistance;
    // Rays towards the camera end at the near plane, so both ends project in front of it
    if (origin.z + dir.z * rayLength > -zNear) rayLength = (-zNear - origin.z) / dir.z;
    vec3 end = origin + dir * rayLength;

    vec4 h0 = pixelProjectionMatrix * vec4(origin, 1.0);
    vec4 h1 = pixelProjectionMatrix * vec4(end, 1.0);
    // z/w and 1/w interpolate linearly in screen space, which keeps the ray depth perspective-correct
    float k0 = 1.0 / h0.w, k1 = 1.0 / h1.w;
    vec2 p0 = h0.xy * k0, p1 = h1.xy * k1;
    float z0 = origin.z * k0, z1 = end.z * k1;
    vec2 delta = p1 - p0;
    float steps = min(max(abs(delta.x), abs(delta.y)) / max(stride, 1.0), maxSteps > 0.0 ? maxSteps : float(screenSize.x));

    vec2 hitUv = uv;
    for (float i = 1.0; i <= steps; i++)
    {
        float t = i / steps;
        hitUv = mix(p0, p1, t) / vec2(screenSize);
        if (hitUv != clamp(hitUv, 0.0, 1.0)) break;
        float rayDepth = -mix(z0, z1, t) / mix(k0, k1, t);
        float sceneDepth = linearDepth(pixelProjectionMatrix, texture(cameraDepth, hitUv).r);
        // Behind the scene, but not so far behind that the ray passed under an object
        if (rayDepth > sceneDepth && rayDepth < sceneDepth + max(0.5, 0.02 * sceneDepth))
        {
            vec2 edge = smoothstep(0.0, 0.08, hitUv) * smoothstep(1.0, 0.92, hitUv);
            outHit = vec4(hitUv, edge.x * edge.y * (1.0 - t), 1.0);
            return;
        }
    }
#if CS_EDGEADJUST_ENABLED > 0
    // Looking down, rays near the screen's edge leave it before they hit anything; they take the
    // edge they left by instead of an abrupt cut to sky, more so the further down the camera looks.
    if (hitUv != clamp(hitUv, 0.0, 1.0)) outHit = vec4(clamp(hitUv, 0.0, 1.0), 0.5 * clamp(-cameraPitch, 0.0, 1.0), 1.0);
#endif
}

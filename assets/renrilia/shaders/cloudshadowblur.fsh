#version 330 core
// One axis of the separable cloud shadow blur, read shifted so the kept map stays aligned with the clouds.
in vec2 uv;
layout(location = 0) out vec4 outShadow;
uniform sampler2D sourceTexture;
uniform int axisLength;
uniform int axis;
uniform int cloudShadowStyle;
// The marched map covers the cloud map as it is now; the kept map stays where it was at the last
// recentre, readOffset (UV) apart. The maps wrap like the cloud map.
uniform vec2 readOffset;

const float Weights[5] = float[](0.227027, 0.1945946, 0.1216216, 0.054054, 0.016216);

void main()
{
    vec2 at = uv - readOffset;
    // Style 0 shows the blocky tiles, so it is copied unblurred.
    if (cloudShadowStyle == 0) { outShadow = vec4(texture(sourceTexture, at).r); return; }
    vec2 texel = (axis == 0 ? vec2(1.0, 0.0) : vec2(0.0, 1.0)) / float(axisLength);
    // Blurring exp-space values is what keeps an exponential shadow map filterable.
    float s = texture(sourceTexture, at).r * Weights[0];
    for (int i = 1; i < 5; i++)
        s += (texture(sourceTexture, at + texel * i).r + texture(sourceTexture, at - texel * i).r) * Weights[i];
    outShadow = vec4(s);
}

// Stand-in for the game's include oit.fsh: outputs of weighted blended order-independent transparency.
layout(location = 0) out vec4 outAccu;
layout(location = 1) out vec4 outReveal;
layout(location = 2) out vec4 outGlow;

// Near, opaque fragments weigh more in the blend; weight scales that further.
void drawPixel(vec4 color, float weight)
{
    float w = weight * color.a * clamp(0.03 / (1e-5 + pow(gl_FragCoord.z, 4.0)), 0.01, 3000.0);
    outAccu = vec4(color.rgb * color.a, color.a) * w;
    outReveal = vec4(color.a);
    outGlow = vec4(0.0, 0.0, 0.0, color.a);
}

namespace RenriLia.Effects;

/// <summary>
/// Slots of an effect's framebuffer array; every effect sizes its array by the number of names.
/// </summary>
internal enum EnumShadowEffectsFBO
{
    CloudShadowBlur,
    CloudShadowMap,
    ShadowNear,
    ShadowFar,
    RenderHorizon
}

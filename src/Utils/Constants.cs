/*
 * Static read-only tables: eleven shader program names and three rows of five integers.
 */
using System.Collections.Generic;

namespace RenriLia.Utils;

internal class Constants
{
    public static readonly IReadOnlyList<string> ShadowingShaderProgram = ["standard", "particlescube", "chunkopaque", "chunkliquid", "chunktransparent", "chunktopsoil", "entityanimated", "standard", "entityanimated", "particlescube", "instanced"];
    public static readonly IReadOnlyList<int[]> MipConstants = [[256, 192, 16, 2, 48], [128, 96, 8, 1, 24], [64, 48, 4, 1, 12]];
}

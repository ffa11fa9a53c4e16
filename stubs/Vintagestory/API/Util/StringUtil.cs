// Stand-in for the game's StringUtil (Vintagestory.API.Util).
namespace Vintagestory.API.Util;

public static class StringUtil
{
    public static int IndexOfOrdinal(this string a, string b) => a.IndexOf(b, StringComparison.Ordinal);
}

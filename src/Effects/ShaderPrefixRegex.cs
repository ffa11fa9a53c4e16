/*
 * Matches one "#define CS_<name>_ENABLED <digit>" line with its trailing line breaks.
 */
using System.Text.RegularExpressions;

namespace RenriLia.Effects {
    public static partial class ShaderPrefixRegex {
        [GeneratedRegex(@"#define CS_[\w]+_ENABLED \d[\r\n]+")]
        public static partial Regex CSEnabled();
    }
}

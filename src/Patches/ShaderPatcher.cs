/*
 * Rewrites the GLSL source of shader programs with regex text patches and appends watermark
 * comments so that a patch or a group is not applied twice. PatchShaderProgram first tags both
 * shaders with the group watermark through NeedsPatching, then sends each patch to the fragment or
 * vertex shader by its type. ApplyShaderPatch fills the FETCHREPLACE and REPLACEWITHLINES
 * keywords, requires exactly one match and appends its own watermark. The trailing classes collect
 * patch fields into lists by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RenriLia.Utils;
using Vintagestory.API.Client;

namespace RenriLia.Patches;

internal record struct ShaderPatch(
    string Watermark,
    EnumShaderType Type,
    string Pattern,
    string Patch,
    bool ReinsertMatch = true,
    string[]? Lines = null,
    string[]? Fetch = null,
    RegexOptions RegexOptions = RegexOptions.None
);

internal static class ShaderPatcher
{
    // Keywords
    internal const string INSERTLINES = "REPLACEWITHLINES";
    internal const string REINSERTMATCHED = "REPLACEWITHMATCHED";
    internal const string FETCHREPLACE = "FETCHREPLACE";

    /// <summary>
    /// Only the text after the last closing brace is searched, because that is where appended
    /// watermark comments end up. A missing watermark is appended at once and true is returned, so
    /// a second call on the same shader returns false.
    /// </summary>
    internal static bool NeedsPatching(IShader shader, string watermark)
    {
        var lastCurly = shader.Code.LastIndexOf('}');
        if (!shader.Code[lastCurly..].Contains(watermark))
        {
            shader.Code += "\n//CSPATCHGROUPAPPLIED " + watermark;
            return true;
        }
        return false;
    }

    internal static void ApplyShaderPatch(IShader shader, ShaderPatch patch)
    {
        // Check that this patch hasn't already been applied
        var lastCurly = shader.Code.LastIndexOf('}');
        if (shader.Code[lastCurly..].Contains(patch.Watermark)) return;

        var code = patch.Patch;

        // Fetch regex groups from pattern as needed
        if (patch.Fetch != null) {
            for (int i = 0; i < patch.Fetch.Length; i++) {
                var toFetch = patch.Fetch[i];
                var fetched = Regex.Match(shader.Code, toFetch);
                if (!fetched.Success)
                    throw new InvalidPatchException($"Patching failed attempting to apply patch {patch.Watermark}. Fetch pattern '{toFetch}' failed to match.");
                // Group 0 is the whole match, so this takes the first capture group that
                // succeeded. For "in vec3 fWorldPos;" that is fWorldPos, and FETCHREPLACE0.y
                // becomes fWorldPos.y.
                var fetchedString = fetched.Groups.Cast<Group>().Skip(1).Where(g => g.Success).First().Value;
                code = code.Replace(FETCHREPLACE + $"{i}", fetchedString);
            }
        }

        // Insert lines that aren't present yet
        if (patch.Lines != null) {
            var insert = "";
            foreach(var line in patch.Lines) {
                // A line found anywhere in the shader is skipped, which keeps declarations unique
                // across patches.
                if(!shader.Code.Contains(line)) {
                    insert += line + "\n";
                }
            }
            code = code.Replace(INSERTLINES, insert);
        }

        var matched = 0;

        // Apply patch with ReinsertMatch preference
        shader.Code = Regex.Replace(shader.Code, patch.Pattern, m => 
        {
            matched++;
            if (patch.ReinsertMatch) {
                return code.Replace(REINSERTMATCHED, m.Value) + "\n";
            }
            else {
                return code + "\n";
            }
        }, patch.RegexOptions);

        if (matched != 1)
            throw new InvalidPatchException($"Patching failed attempting to apply patch {patch.Watermark}. Pattern '{patch.Pattern}' matched {matched} times, must be exactly 1.");
            
        shader.Code += "\n//CSPATCHAPPLIED " + patch.Watermark;
    }

    internal static bool PatchShaderProgram(IShaderProgram program, List<ShaderPatch> patches, string groupWatermark)
    {
        // Check shaders for having been patched already
        var fragmentShader = program.FragmentShader;
        var vertexShader = program.VertexShader;
        bool fragShaderNeedsPatching = NeedsPatching(fragmentShader, groupWatermark);
        bool vertShaderNeedsPatching = NeedsPatching(vertexShader, groupWatermark);
        // Both shaders already carry the group watermark, so false tells the caller the program
        // was left unchanged.
        if (!fragShaderNeedsPatching && !vertShaderNeedsPatching) return false;

        try {
            foreach (var patchEntry in patches)
            {
                switch (patchEntry.Type)
                {
                    case EnumShaderType.FragmentShader:
                        if (fragShaderNeedsPatching) ApplyShaderPatch(fragmentShader, patchEntry);
                        break;
                    case EnumShaderType.VertexShader:
                        if (vertShaderNeedsPatching) ApplyShaderPatch(vertexShader, patchEntry);
                        break;
                }
            } 
        }
        catch (InvalidPatchException e)
        {
            // The pass name is added to the message so the failing program can be identified.
            throw new InvalidPatchException(e.Message + "Shader program: " + program.PassName);
        }
        return true;
    }
}

internal class CloudShadowShaderPatches()
{
    internal static string s_patchWatermark = "CLOUDSHADOWS";
    /// <summary>
    /// Holds one entry per static non-public field of CloudShadowPatches, each unboxed to
    /// ShaderPatch; a field of any other type makes the cast throw during type initialization.
    /// </summary>
    internal static List<ShaderPatch> s_cloudShadowPatches = 
        typeof(CloudShadowPatches)
        .GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
        .Select(f => (ShaderPatch)f.GetValue(null)!)
        .ToList();
}

internal class TerrainShadowShaderPatches()
{
    internal static string s_patchWatermark = "TERRAINSHADOWS";
    internal static List<ShaderPatch> s_terrainShadowPatches = 
        typeof(TerrainShadowPatches)
        .GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
        .Select(f => (ShaderPatch)f.GetValue(null)!)
        .ToList();
}

/*
 * Holds the nine gradient preset names and converts between user text, canonical names and 1-based
 * indexes. TryNormalize turns loose input into a canonical name, IndexOf and FromIndex map names
 * to positions in All and back with Linear as the fallback, and the family tests classify a
 * canonical name for drawing style.
 */
namespace GalbeLix.Core.Entities;

/// <summary>Native gradient presets. Names mirror classic CAD GRADIENT IDs.</summary>
public static class GradientNames
{
    public const string Linear = "GR_LINEAR";
    public const string Cylindrical = "GR_CYLIN";
    public const string InvertedCylindrical = "GR_INVCYL";
    public const string Spherical = "GR_SPHER";
    public const string Hemispherical = "GR_HEMISP";
    public const string Curved = "GR_CURVED";
    public const string InvertedSpherical = "GR_INVSPHER";
    public const string InvertedHemispherical = "GR_INVHEMISP";
    public const string InvertedCurved = "GR_INVCURVED";

    /// <summary>
    /// Order fixes the 1-based indexes used by IndexOf and FromIndex, so inserting or reordering
    /// entries changes what stored indexes mean.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Linear, Cylindrical, InvertedCylindrical, Spherical, Hemispherical, Curved,
        InvertedSpherical, InvertedHemispherical, InvertedCurved,
    };

    public static bool TryNormalize(string? raw, out string name)
    {
        name = Linear;
        string value = (raw ?? "").Trim().ToUpperInvariant();
        if (value.Length == 0)
            return false;
        // Input may omit the prefix: "invsph" becomes "GR_INVSPH", which the switch below turns
        // into GR_INVSPHER.
        if (!value.StartsWith("GR_", StringComparison.Ordinal))
            value = "GR_" + value;
        value = value switch
        {
            "GR_INVSPH" => InvertedSpherical,
            "GR_INVHEM" => InvertedHemispherical,
            "GR_INVCUR" => InvertedCurved,
            _ => value,
        };
        foreach (string candidate in All)
        {
            if (candidate == value)
            {
                name = candidate;
                return true;
            }
        }
        // Unrecognised text returns false with name left as Linear.
        return false;
    }

    public static int IndexOf(string? name)
    {
        for (int i = 0; i < All.Count; i++)
        {
            // Matching ignores case but not surrounding spaces; a null or unmatched name yields 1,
            // the index of Linear, which FromIndex maps back.
            if (string.Equals(All[i], name, StringComparison.OrdinalIgnoreCase))
                return i + 1;
        }
        return 1;
    }

    public static string FromIndex(int index)
        => index >= 1 && index <= All.Count ? All[index - 1] : Linear;

    public static bool IsRadialFamily(string? name)
        => name is Spherical or Hemispherical or InvertedSpherical or InvertedHemispherical;

    public static bool IsInverted(string? name)
        => name is InvertedCylindrical or InvertedSpherical or InvertedHemispherical or InvertedCurved;

    public static int StyleOf(string? name)
        => IsRadialFamily(name) ? 1 : 0;
}

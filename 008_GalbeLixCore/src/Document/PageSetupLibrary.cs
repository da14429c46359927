/*
 * Keeps named print setups in a dictionary that ignores letter case in names. PageSetupRecord
 * holds the settings for one setup, and Clone gives the library a separate copy of it. Names
 * wrapped in asterisks mark setups owned by a layout, and LayoutOwnName builds such names.
 */
using System.Text.Json.Serialization;

namespace GalbeLix.Core.Document;

/// <summary>
/// CAD-like PAGESETUP settings saved inside a project file.
/// </summary>
public sealed class PageSetupRecord
{
    public string Name { get; set; } = "";
    public string PaperSize { get; set; } = "A4";
    public bool Landscape { get; set; }
    public bool PlotLineweights { get; set; } = true;
    public bool PlotStyles { get; set; } = true;
    public double? Scale { get; set; }
    public string? Device { get; set; }
    public bool UpsideDown { get; set; }
    public double? OffsetXMm { get; set; }
    public double? OffsetYMm { get; set; }
    public string? StyleTableName { get; set; }

    /// <summary>
    /// Derived only when both offsets are set; it is kept out of JSON so only the two stored parts
    /// are written.
    /// </summary>
    [JsonIgnore]
    public (double X, double Y)? OffsetMm
        => OffsetXMm is { } x && OffsetYMm is { } y ? (x, y) : null;

    /// <summary>
    /// Every field is a string, bool or nullable double, so a memberwise copy shares nothing that
    /// can change.
    /// </summary>
    public PageSetupRecord Clone() => (PageSetupRecord)MemberwiseClone();
}

public sealed class PageSetupLibrary
{
    public const string DefaultPaperSize = "A4";

    /// <summary>Setups, keyed by case-insensitive name.</summary>
    public Dictionary<string, PageSetupRecord> Setups { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsInternalName(string? name)
    {
        var value = name?.Trim() ?? "";
        // "**" counts as internal, but a lone "*" does not, because it needs two characters.
        return value.Length >= 2 && value[0] == '*' && value[^1] == '*';
    }

    /// <summary>
    /// Trims the layout name and wraps it in asterisks, so " A1 " becomes "*A1*", which
    /// IsInternalName accepts; a null layout gives "**".
    /// </summary>
    public static string LayoutOwnName(string layout)
        => "*" + (layout ?? "").Trim() + "*";

    /// <summary>
    /// Overwrites any setup with the same name, ignoring letter case, and leaves every field not
    /// passed at its default.
    /// </summary>
    public void Save(string name, string paperSize, bool landscape, double? scale)
    {
        Setups[name] = new PageSetupRecord
        {
            Name = name,
            PaperSize = paperSize,
            Landscape = landscape,
            Scale = scale,
        };
    }

    public void Save(PageSetupRecord record)
    {
        // The key comes from the copy's Name, and later edits to the caller's record do not reach
        // the library.
        var copy = record.Clone();
        Setups[copy.Name] = copy;
    }

    public bool TryGet(string name, out PageSetupRecord? record)
    {
        if (Setups.TryGetValue(name, out record)) return true;
        record = null;
        return false;
    }

    public IEnumerable<string> Names() => Setups.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
}

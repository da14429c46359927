using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Ui;

/// <summary>
/// tile-autocomplete: Prefix-match suggestion cho một dòng lệnh.
/// Chỉ trả tên lệnh đã đăng ký — không sửa bản đăng ký, không chạy lệnh.
/// </summary>
public static class CommandAutocomplete
{
    public const int DefaultMax = 12;

    public static IReadOnlyList<string> Suggest(string? prefix, IEnumerable<string> registeredNames, int max = DefaultMax)
        => Suggest(prefix, registeredNames, null, max);

    /// <summary>
    /// v1.5 Tile-command-autocomplete Tier2: rank priority — exact prefix > prefix with usage count
    /// cao > position trong ThongDung catalog > length name. Khi soLanDung == null retain v1
    /// ordering (backward-compat giữ tile-command-autocomplete v1 contract).
    /// </summary>
    public static IReadOnlyList<string> Suggest(string? prefix, IEnumerable<string> registeredNames, Func<string, int>? soLanDung, int max = DefaultMax)
    {
        // A null prefix counts as empty, and surrounding spaces are ignored.
        prefix = (prefix ?? "").Trim();
        // An empty prefix or a max of zero or less returns nothing rather than the whole list.
        if (string.IsNullOrEmpty(prefix) || max <= 0) return Array.Empty<string>();

        // Names are trimmed before matching. Duplicates are dropped case-insensitively, and the
        // first spelling seen is kept.
        return registeredNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(n => (name: n,
                          exact: n.Equals(prefix, StringComparison.OrdinalIgnoreCase),
                          usage: soLanDung == null ? 0 : Math.Max(0, soLanDung(n)),
                          rank: ViTriThongDung.TryGetValue(n, out var r) ? r : int.MaxValue))
            .OrderByDescending(x => x.exact)        // exact prefix match luôn lên đầu
            .ThenByDescending(x => x.usage)          // dùng nhiều trước
            .ThenBy(x => x.rank)                      // catalog rank (LINE=0…) khi tie
            .ThenBy(x => x.name.Length)               // shorter name first
            .ThenBy(x => x.name, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .Select(x => x.name)
            .ToList();
    }

    /// <summary>Catalog lệnh thông dụng AutoCAD (theo tần suất dùng) — fallback khi chưa đăng ký runtime.</summary>
    public static IReadOnlyList<string> LenhThongDung { get; } = new[]
    {
        "LINE", "PLINE", "CIRCLE", "ARC", "RECTANG",
        "COPY", "MOVE", "ROTATE", "OFFSET", "TRIM", "EXTEND", "MIRROR", "FILLET",
        "ERASE", "EXPLODE", "HATCH",
        "DIMLINEAR", "TEXT", "MTEXT", "LAYER",
        "SCALE", "STRETCH", "ARRAY", "BLOCK", "INSERT",
        "ZOOM", "PAN", "UNDO", "MATCHPROP", "PROPERTIES",
        "CHAMFER", "JOIN", "BREAK", "ELLIPSE", "SPLINE", "POLYGON",
        "DIMALIGNED", "DIST", "LIST", "AREA", "SAVE", "OPEN", "PLOT"
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so LenhThongDung must not list the same name twice
    /// in any casing.
    /// </summary>
    static readonly Dictionary<string, int> ViTriThongDung =
        LenhThongDung.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i, StringComparer.OrdinalIgnoreCase);
}

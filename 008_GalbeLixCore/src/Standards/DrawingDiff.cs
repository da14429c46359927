/*
 * Holds the result of comparing two drawings as lists of added, removed and changed items plus
 * block-definition changes, and turns it into text lines. Report writes a count summary, then each
 * non-empty group through Nhom capped at moiNhomToiDa lines, and ends with a note when IsIdentical
 * holds.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Standards;

/// <summary>Một dòng khác biệt giữa hai bản vẽ.</summary>
public sealed record DrawingDiffItem(
    DiffKind Kind,
    string EntityType,
    string LayerName,
    string ConstructName,
    Guid NewId,
    Guid OldId,
    MatchBasis Basis,
    IReadOnlyList<string> Details)
{
    public override string ToString()
    {
        // Added maps to '+', Removed to '-', and any other kind falls to '~'.
        string ky = Kind switch { DiffKind.Added => "+", DiffKind.Removed => "-", _ => "~" };
        string nt = $"{EntityType} @ {ConstructName}/{LayerName}";
        // With no details the line ends at the location, e.g. '+ Line @ A/0'; otherwise the
        // details follow a colon, joined by '; '.
        return Details.Count == 0 ? $"{ky} {nt}" : $"{ky} {nt}: {string.Join("; ", Details)}";
    }
}

public sealed class DrawingDiff
{
    public List<DrawingDiffItem> Added { get; } = new();
    public List<DrawingDiffItem> Removed { get; } = new();
    public List<DrawingDiffItem> Changed { get; } = new();
    public List<(string khoi, string mo)> BlockDefinitionChanges { get; } = new();
    public int UnchangedCount { get; set; }
    public int MatchedByIdentity { get; set; }
    public int MatchedByGeometry { get; set; }

    /// <summary>
    /// Only the four lists count here; UnchangedCount and the match counters never affect
    /// IsIdentical or TotalDifferences.
    /// </summary>
    public bool IsIdentical => Added.Count == 0 && Removed.Count == 0
        && Changed.Count == 0 && BlockDefinitionChanges.Count == 0;
    public int TotalDifferences => Added.Count + Removed.Count + Changed.Count
        + BlockDefinitionChanges.Count;

    /// <summary>
    /// The summary line leaves out block-definition changes. Each group is cut at moiNhomToiDa, so
    /// 55 added items with the default 40 give 40 lines and a note for 15 more.
    /// </summary>
    public IReadOnlyList<string> Report(int moiNhomToiDa = 40)
    {
        var lines = new List<string>
        {
            $"SO SÁNH: {Added.Count} thêm, {Removed.Count} mất, {Changed.Count} đổi, {UnchangedCount} giữ nguyên.",
        };
        Nhom(lines, "Thêm mới (có ở bản đang mở, không có ở bản đối chiếu)", Added, moiNhomToiDa);
        Nhom(lines, "Đã mất (có ở bản đối chiếu, không còn ở bản đang mở)", Removed, moiNhomToiDa);
        Nhom(lines, "Đã đổi", Changed, moiNhomToiDa);
        if (BlockDefinitionChanges.Count > 0)
        {
            lines.Add($"— Định nghĩa khối: {BlockDefinitionChanges.Count}");
            foreach (var (khoi, mo) in BlockDefinitionChanges.Take(moiNhomToiDa))
                lines.Add("  ~ khối '" + khoi + "': " + mo);
            if (BlockDefinitionChanges.Count > moiNhomToiDa)
                lines.Add($"  … còn {BlockDefinitionChanges.Count - moiNhomToiDa} dòng nữa.");
        }
        if (IsIdentical) lines.Add("Hai bản vẽ không khác nhau.");
        return lines;
    }

    private static void Nhom(List<string> lines, string tieuDe,
        List<DrawingDiffItem> items, int toiDa)
    {
        // An empty group writes no header at all.
        if (items.Count == 0) return;
        lines.Add($"— {tieuDe}: {items.Count}");
        foreach (var it in items.Take(toiDa)) lines.Add("  " + it);
        if (items.Count > toiDa) lines.Add($"  … còn {items.Count - toiDa} dòng nữa.");
    }
}

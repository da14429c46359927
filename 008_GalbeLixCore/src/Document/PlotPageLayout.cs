using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.NgonNgu;

namespace GalbeLix.Core.Document;

/// <summary>
/// Khổ giấy (mm), kèm lề in.
/// </summary>
public readonly record struct PlotPaper(string Name, double WidthMm, double HeightMm, double LeMm = PlotPageGeometry.PrintMarginMm)
{
    public string Describe() =>
        string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.00} x {2:0.00} mm)", Name, WidthMm, HeightMm);
}

/// <summary>
/// Trang in đã xác định: khổ, hướng và tỉ lệ.
/// </summary>
public sealed record PlotPageLayout(
    string PageSetupName,
    string PaperSize,
    bool Landscape,
    double PageWidthMm,
    double PageHeightMm,
    double ScaleDenominator,
    bool ScaleFittedToPaper,
    (double X, double Y)? OffsetMm = null,
    bool UpsideDown = false)
{
    /// <summary>
    /// Tóm tắt một dòng: khổ, hướng, tỉ lệ. Tên PageSetup thường đứng trước; tên nội bộ dạng
    /// <c>*...*</c> thì bỏ.
    /// </summary>
    public string Describe()
    {
        string orientation = Landscape ? "Landscape" : "Portrait";
        string scale = ScaleFittedToPaper
            ? $"1:{ScaleDenominator:0.###}{NgonNguLenh.Dich(" (vừa khổ)")}"
            : $"1:{ScaleDenominator:0.###}";
        string core = $"{PaperSize} {orientation}, {scale}";
        string name = PageSetupName?.Trim() ?? "";
        // Names wrapped in asterisks, e.g. "*Layout1*", are internal and left out. A lone "*" is
        // shorter than 2 and is shown.
        bool wrapped = name.Length >= 2 && name[0] == '*' && name[^1] == '*';
        return name.Length == 0 || wrapped ? core : PageSetupName + " — " + core;
    }
}

/// <summary>
/// Khổ giấy và tính tỉ lệ trang in.
/// </summary>
public static class PlotPageGeometry
{
    /// <summary>Lề in mặc định.</summary>
    public const double PrintMarginMm = 10.0;

    public static IReadOnlyList<PlotPaper> Papers { get; } = new[]
    {
        new PlotPaper("A4", 210, 297), new PlotPaper("A3", 297, 420), new PlotPaper("A2", 420, 594),
        new PlotPaper("A1", 594, 841), new PlotPaper("A0", 841, 1189), new PlotPaper("Letter", 215.9, 279.4),
        // Khổ tràn lề: không chừa lề in.
        new PlotPaper("A4 full bleed", 210, 297, 0),
        new PlotPaper("A3 full bleed", 297, 420, 0),
        new PlotPaper("A2 full bleed", 420, 594, 0),
        new PlotPaper("A1 full bleed", 594, 841, 0),
        new PlotPaper("A0 full bleed", 841, 1189, 0),
    };

    public static IReadOnlyList<string> PaperNames { get; } = Papers.Select(p => p.Name).ToList();

    /// <summary>
    /// Tra khổ theo tên (không phân biệt hoa thường); không khớp thì cắt ở "(" rồi tra lại,
    /// vd "A3 (ISO RA3)" → A3.
    /// </summary>
    public static bool TryGetPaper(string? paperSize, out PlotPaper paper)
    {
        paper = default;
        if (string.IsNullOrWhiteSpace(paperSize))
        {
            return false;
        }

        string trimmed = paperSize.Trim();
        foreach (PlotPaper candidate in Papers)
        {
            if (string.Equals(candidate.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                paper = candidate;
                return true;
            }
        }

        int paren = trimmed.IndexOf('(');
        // Cutting at the first '(' leaves no '(' in the prefix, so the recursion stops after one
        // step. The paren > 0 test keeps a leading '(' from reducing the name to an empty string.
        return paren > 0 && TryGetPaper(trimmed[..paren], out paper);
    }

    /// <summary>
    /// Record xác định trang in lúc này: bản của phiên in → tên ghi đè → tên đang dùng → bản riêng
    /// của layout → bản thường đầu tiên.
    /// </summary>
    public static PageSetupRecord? ResolveRecord(ProjectDocument doc)
    {
        // The first match wins: a setup attached to the plot session overrides every stored name.
        if (doc.PlotSessionSetup is { } attached)
        {
            return attached;
        }

        if (!string.IsNullOrWhiteSpace(doc.PageSetupOverrideName)
            && doc.PageSetups.TryGet(doc.PageSetupOverrideName.Trim(), out PageSetupRecord? overridden)
            && overridden is not null)
        {
            return overridden;
        }

        if (!string.IsNullOrWhiteSpace(doc.ActivePageSetupName)
            && doc.PageSetups.TryGet(doc.ActivePageSetupName.Trim(), out PageSetupRecord? active)
            && active is not null)
        {
            return active;
        }

        if (doc.PageSetups.TryGet(PageSetupLibrary.LayoutOwnName(doc.CurrentLayoutName), out PageSetupRecord? layoutOwn)
            && layoutOwn is not null)
        {
            return layoutOwn;
        }

        // The last resort takes the first non-internal name in the order Names() returns. If all
        // names are internal, the result is null.
        foreach (string name in doc.PageSetups.Names())
        {
            if (!PageSetupLibrary.IsInternalName(name)
                && doc.PageSetups.TryGet(name, out PageSetupRecord? named)
                && named is not null)
            {
                return named;
            }
        }

        return null;
    }

    public static PlotPageLayout? Resolve(ProjectDocument doc, PlotRect content)
    {
        PageSetupRecord? record = ResolveRecord(doc);
        if (record is null)
        {
            return null;
        }

        // An unknown or missing paper size falls back to A4. The null return fires only if A4 is
        // absent from Papers.
        if (!TryGetPaper(record.PaperSize, out PlotPaper paper) && !TryGetPaper("A4", out paper))
        {
            return null;
        }

        // Landscape swaps the sides, e.g. A4 becomes 297 x 210 mm.
        double pageWidth = record.Landscape ? paper.HeightMm : paper.WidthMm;
        double pageHeight = record.Landscape ? paper.WidthMm : paper.HeightMm;

        // A positive stored scale is used as given. A null, zero or negative scale falls through
        // to fitting.
        if (record.Scale is > 0)
        {
            return new PlotPageLayout(record.Name, paper.Name, record.Landscape,
                pageWidth, pageHeight, record.Scale.Value, ScaleFittedToPaper: false, record.OffsetMm, record.UpsideDown);
        }

        // Clamped to 1 mm so a margin wider than half the page never gives a zero or negative
        // divisor.
        double printableWidth = Math.Max(pageWidth - 2 * paper.LeMm, 1.0);
        double printableHeight = Math.Max(pageHeight - 2 * paper.LeMm, 1.0);
        // The tighter axis sets the drawing units per paper mm. Example: content 20000 x 10000 on
        // A3 landscape with a 10 mm margin leaves 400 x 277 mm, giving 50 and 36.1, so 1:50.
        double fitScale = Math.Max(
            Math.Max(content.Width, 0.000001) / printableWidth,
            Math.Max(content.Height, 0.000001) / printableHeight);
        // A NaN or infinite ratio, e.g. from infinite content bounds, falls back to 1:1.
        if (!double.IsFinite(fitScale) || fitScale <= 0)
        {
            fitScale = 1.0;
        }

        return new PlotPageLayout(record.Name, paper.Name, record.Landscape,
            pageWidth, pageHeight, fitScale, ScaleFittedToPaper: true, record.OffsetMm, record.UpsideDown);
    }
}

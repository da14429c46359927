/*
 * Compares a ProjectDocument against a StandardsProfile and turns each mismatch in layers, text
 * styles and dimension styles into a StandardsFinding. Audit calls the three section checks in a
 * fixed order, and each appends to one shared list. Each check first walks the profile's rules in
 * case-insensitive name order, reporting missing items and differing properties. Then, if the
 * profile's ReportExtras is set, it reports items the drawing has but the profile lacks. Fixable
 * findings carry Apply/Revert closures that capture document objects and the values seen at audit
 * time. Fix later runs them as one undo step, and Report and LayTransTemplate turn the list into
 * command-line text.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Standards;

/// <summary>Một điều lệch giữa bản vẽ và mẫu, gói đủ mọi thứ để hỏi, khoe, tự động chỉnh được thì chỉnh.</summary>
public sealed class StandardsFinding
{
    public required StandardsIssue Issue { get; init; }
    /// <summary>Tên lớp / kiểu chữ / kiểu kích thước bị lệch.</summary>
    public required string Target { get; init; }
    /// <summary>Thực tế.</summary>
    public string Actual { get; init; } = "";
    /// <summary>Mẫu đòi.</summary>
    public string Expected { get; init; } = "";
    public required string Message { get; init; }
    public required string Suggestion { get; init; }
    /// <summary>
    /// Stays false for "extra" findings, which also get no Apply or Revert, so Fix skips them.
    /// </summary>
    public bool CanFix { get; init; }
    /// <summary>
    /// Apply and Revert are closures built by the auditor; Revert restores the value captured when
    /// the finding was created, not whatever the document holds when it runs.
    /// </summary>
    internal Action? Apply { get; init; }
    internal Action? Revert { get; init; }
    /// <summary>
    /// Fixable findings render as "message → suggestion"; the others put the suggestion in
    /// parentheses.
    /// </summary>
    public override string ToString() => CanFix ? $"{Message} → {Suggestion}" : $"{Message} ({Suggestion})";
}

public static class StandardsAuditor
{
    public static IReadOnlyList<StandardsFinding> Audit(ProjectDocument doc, StandardsProfile profile)
    {
        // The returned order is layer findings, then text-style, then dimension-style findings;
        // Report numbers them in that order.
        var findings = new List<StandardsFinding>();
        SoatLop(doc, profile, findings);
        SoatKieuChu(doc, profile, findings);
        SoatKieuKichThuoc(doc, profile, findings);
        return findings;
    }

    private static void SoatLop(ProjectDocument doc, StandardsProfile profile, List<StandardsFinding> findings)
    {
        // Returning here also skips the extras loop below, so a profile with no layer rules never
        // reports extra layers, even with ReportExtras on.
        if (profile.Layers.Count == 0) return;
        foreach (var rule in profile.Layers.Values.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Linear, case-insensitive match on name; if the drawing holds names differing only by
            // case, the first one in list order is checked.
            var layer = doc.Layers.FirstOrDefault(l => string.Equals(l.Name, rule.Name, StringComparison.OrdinalIgnoreCase));
            if (layer == null)
            {
                // The new layer is built once, at audit time, so Apply and Revert act on the same
                // instance; unset rule values fall back to colour 7, "Continuous" and 0 mm.
                var moi = new Layer
                {
                    Name = rule.Name,
                    ColorIndex = rule.ColorIndex ?? 7,
                    Linetype = rule.Linetype ?? "Continuous",
                    LineweightMm = rule.LineweightMm ?? 0,
                };
                // Apply adds the layer only when doc.Layers.Contains does not already report it,
                // so replaying the fix after a redo does not insert it twice.
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.LayerMissing,
                    Target = rule.Name,
                    Actual = "(không có)", Expected = Mo(rule),
                    Message = $"lớp '{rule.Name}' chuẩn đòi nhưng bản vẽ không có",
                    Suggestion = $"tạo lớp '{rule.Name}' ({Mo(rule)})",
                    CanFix = true,
                    Apply = () => { if (!doc.Layers.Contains(moi)) doc.Layers.Add(moi); },
                    Revert = () => { doc.Layers.Remove(moi); },
                });
                // A missing layer yields only this finding; its colour, linetype and lineweight
                // are checked on a later audit, once it exists.
                continue;
            }
            if (rule.ColorIndex is { } ma && layer.ColorIndex != ma)
            {
                // Snapshot for Revert: a layer at colour 3 under a rule of 1 gets 1 from Apply and
                // 3 back from Revert, even if it changed between Audit and Fix.
                int truoc = layer.ColorIndex;
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.LayerColor,
                    Target = rule.Name,
                    Actual = AciColor.Describe(truoc), Expected = AciColor.Describe(ma),
                    Message = $"lớp '{layer.Name}' đang màu {AciColor.Describe(truoc)}, chuẩn đòi {AciColor.Describe(ma)}",
                    Suggestion = $"đổi màu lớp '{layer.Name}' về {AciColor.Describe(ma)}",
                    CanFix = true,
                    Apply = () => { layer.ColorIndex = ma; },
                    Revert = () => { layer.ColorIndex = truoc; },
                });
            }
            // A null or empty rule linetype is not enforced, and the comparison ignores case, so
            // "continuous" matches "Continuous".
            if (rule.Linetype is { Length: > 0 } net && !string.Equals(layer.Linetype, net, StringComparison.OrdinalIgnoreCase))
            {
                string truoc = layer.Linetype;
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.LayerLinetype,
                    Target = rule.Name,
                    Actual = truoc, Expected = net,
                    Message = $"lớp '{layer.Name}' đang kiểu nét '{truoc}', chuẩn đòi '{net}'",
                    Suggestion = $"đổi kiểu nét lớp '{layer.Name}' về '{net}'",
                    CanFix = true,
                    Apply = () => { layer.Linetype = net; },
                    Revert = () => { layer.Linetype = truoc; },
                });
            }
            // Doubles are compared with a 1e-6 tolerance: 0.25 against 0.2500001 gives no finding,
            // 0.25 against 0.3 does.
            if (rule.LineweightMm is { } day && Math.Abs(layer.LineweightMm - day) > 1e-6)
            {
                double truoc = layer.LineweightMm;
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.LayerLineweight,
                    Target = rule.Name,
                    Actual = So(truoc), Expected = So(day),
                    Message = $"lớp '{layer.Name}' đang bề dày nét {So(truoc)} mm, chuẩn đòi {So(day)} mm",
                    Suggestion = $"đổi bề dày nét lớp '{layer.Name}' về {So(day)} mm",
                    CanFix = true,
                    Apply = () => { layer.LineweightMm = day; },
                    Revert = () => { layer.LineweightMm = truoc; },
                });
            }
        }

        if (!profile.ReportExtras) return;
        foreach (var layer in doc.Layers.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
        {
            // profile.Layers uses a case-insensitive comparer, so a drawing layer "tuong" counts
            // as covered by a rule named "TUONG".
            if (profile.Layers.ContainsKey(layer.Name)) continue;
            findings.Add(new StandardsFinding
            {
                Issue = StandardsIssue.LayerExtra,
                Target = layer.Name,
                Actual = layer.Name, Expected = "",
                Message = $"lớp '{layer.Name}' không có trong chuẩn",
                Suggestion = $"chuyển hình sang lớp chuẩn bằng LAYTRANS: {layer.Name}=<TÊN LỚP CHUẨN>",
            });
        }
    }

    private static void SoatKieuChu(ProjectDocument doc, StandardsProfile profile, List<StandardsFinding> findings)
    {
        if (profile.TextStyles.Count == 0) return;
        foreach (var rule in profile.TextStyles.Values.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Whether this lookup ignores case depends on the dictionary behind
            // doc.TextStyles.Styles.
            if (!doc.TextStyles.Styles.TryGetValue(rule.Name, out var style))
            {
                var moi = new TextStyleDefinition { Name = rule.Name, FontName = rule.FontName ?? "" };
                // A missing style is created with an empty font when the rule names none, and a
                // height of 250 mm when the rule gives no height.
                if (rule.HeightMm is { } mac) moi.HeightMm = mac; else moi.HeightMm = 250;
                // Apply writes by name, replacing any style that appeared under that name after
                // the audit; Revert removes whatever entry then has that name.
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.TextStyleMissing,
                    Target = rule.Name,
                    Actual = "(không có)", Expected = Mo(rule),
                    Message = $"kiểu chữ '{rule.Name}' chuẩn đòi nhưng bản vẽ không có",
                    Suggestion = $"tạo kiểu chữ '{rule.Name}' ({Mo(rule)})",
                    CanFix = true,
                    Apply = () => { doc.TextStyles.Styles[rule.Name] = moi; },
                    Revert = () => { doc.TextStyles.Styles.Remove(rule.Name); },
                });
                continue;
            }
            // An empty stored font is shown as a placeholder in Actual and Message rather than as
            // empty quotes.
            if (rule.FontName is { Length: > 0 } font && !string.Equals(style.FontName, font, StringComparison.OrdinalIgnoreCase))
            {
                string truoc = style.FontName;
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.TextStyleFont,
                    Target = rule.Name,
                    Actual = string.IsNullOrEmpty(truoc) ? "(chưa đặt)" : truoc, Expected = font,
                    Message = $"kiểu chữ '{rule.Name}' đang phông '{(string.IsNullOrEmpty(truoc) ? "(chưa đặt)" : truoc)}', chuẩn đòi '{font}'",
                    Suggestion = $"đổi phông kiểu chữ '{rule.Name}' về '{font}'",
                    CanFix = true,
                    Apply = () => { style.FontName = font; },
                    Revert = () => { style.FontName = truoc; },
                });
            }
            if (rule.HeightMm is { } cao && Math.Abs(style.HeightMm - cao) > 1e-6)
            {
                double truoc = style.HeightMm;
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.TextStyleHeight,
                    Target = rule.Name,
                    Actual = So(truoc), Expected = So(cao),
                    Message = $"kiểu chữ '{rule.Name}' đang cao {So(truoc)} mm, chuẩn đòi {So(cao)} mm",
                    Suggestion = $"đổi chiều cao kiểu chữ '{rule.Name}' về {So(cao)} mm",
                    CanFix = true,
                    Apply = () => { style.HeightMm = cao; },
                    Revert = () => { style.HeightMm = truoc; },
                });
            }
        }

        if (!profile.ReportExtras) return;
        // Extra text styles come in whatever order Names() yields; unlike layers and dimension
        // styles, they are not sorted here.
        foreach (var ten in doc.TextStyles.Names())
        {
            if (profile.TextStyles.ContainsKey(ten)) continue;
            findings.Add(new StandardsFinding
            {
                Issue = StandardsIssue.TextStyleExtra,
                Target = ten,
                Actual = ten, Expected = "",
                Message = $"kiểu chữ '{ten}' không có trong chuẩn",
                Suggestion = "đổi tên hoặc gán chữ sang kiểu chuẩn rồi xoá kiểu này",
            });
        }
    }

    private static void SoatKieuKichThuoc(ProjectDocument doc, StandardsProfile profile, List<StandardsFinding> findings)
    {
        if (profile.DimStyles.Count == 0) return;
        foreach (var rule in profile.DimStyles.Values.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (!doc.DimStyles.Styles.TryGetValue(rule.Name, out var style))
            {
                var moi = new DimStyleDefinition { Name = rule.Name };
                // Defaults for a missing dimension style are 250 mm text height and 100 mm arrow
                // size when the rule leaves them unset.
                if (rule.TextHeightMm is { } mac) moi.TextHeightMm = mac; else moi.TextHeightMm = 250;
                if (rule.ArrowSizeMm is { } m) moi.ArrowSizeMm = m; else moi.ArrowSizeMm = 100;
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.DimStyleMissing,
                    Target = rule.Name,
                    Actual = "(không có)", Expected = Mo(rule),
                    Message = $"kiểu kích thước '{rule.Name}' chuẩn đòi nhưng bản vẽ không có",
                    Suggestion = $"tạo kiểu kích thước '{rule.Name}' ({Mo(rule)})",
                    CanFix = true,
                    Apply = () => { doc.DimStyles.Styles[rule.Name] = moi; },
                    Revert = () => { doc.DimStyles.Styles.Remove(rule.Name); },
                });
                continue;
            }
            if (rule.TextHeightMm is { } cao && Math.Abs(style.TextHeightMm - cao) > 1e-6)
            {
                double truoc = style.TextHeightMm;
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.DimStyleTextHeight,
                    Target = rule.Name,
                    Actual = So(truoc), Expected = So(cao),
                    Message = $"kiểu kích thước '{rule.Name}' đang cao chữ {So(truoc)} mm, chuẩn đòi {So(cao)} mm",
                    Suggestion = $"đổi cao chữ kiểu kích thước '{rule.Name}' về {So(cao)} mm",
                    CanFix = true,
                    Apply = () => { style.TextHeightMm = cao; },
                    Revert = () => { style.TextHeightMm = truoc; },
                });
            }
            if (rule.ArrowSizeMm is { } mui && Math.Abs(style.ArrowSizeMm - mui) > 1e-6)
            {
                double truoc = style.ArrowSizeMm;
                findings.Add(new StandardsFinding
                {
                    Issue = StandardsIssue.DimStyleArrowSize,
                    Target = rule.Name,
                    Actual = So(truoc), Expected = So(mui),
                    Message = $"kiểu kích thước '{rule.Name}' đang mũi tên {So(truoc)} mm, chuẩn đòi {So(mui)} mm",
                    Suggestion = $"đổi cỡ mũi tên kiểu kích thước '{rule.Name}' về {So(mui)} mm",
                    CanFix = true,
                    Apply = () => { style.ArrowSizeMm = mui; },
                    Revert = () => { style.ArrowSizeMm = truoc; },
                });
            }
        }

        if (!profile.ReportExtras) return;
        // Dimension-style names are sorted case-insensitively so the extras list is stable between
        // runs.
        foreach (var ten in doc.DimStyles.Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (profile.DimStyles.ContainsKey(ten)) continue;
            findings.Add(new StandardsFinding
            {
                Issue = StandardsIssue.DimStyleExtra,
                Target = ten,
                Actual = ten, Expected = "",
                Message = $"kiểu kích thước '{ten}' không có trong chuẩn",
                Suggestion = "gán kích thước sang kiểu chuẩn rồi xoá kiểu này",
            });
        }
    }

    /// <summary>
    /// Sửa mọi chỗ sửa được trong một lượt, gói thành <b>một</b> bước undo.
    /// </summary>
    /// <param name="tenBuoc">Tên bước undo.</param>
    public static int Fix(ProjectDocument doc, UndoStack undo, IReadOnlyList<StandardsFinding> findings, string tenBuoc = "CHECKSTANDARDS", Action? redraw = null)
    {
        var lam = new List<Action>();
        var hoan = new List<Action>();
        foreach (var f in findings)
        {
            // Findings without CanFix, or with either closure null, are dropped; this covers every
            // "extra" finding.
            if (!f.CanFix || f.Apply is null || f.Revert is null) continue;
            lam.Add(f.Apply);
            hoan.Add(f.Revert);
        }
        // With nothing fixable, no undo step is pushed and 0 is returned.
        if (lam.Count == 0) return 0;

        // The fixes run here, before the push; the pushed entry only carries the actions to undo
        // and redo them.
        foreach (var a in lam) a();
        // Undo runs the reverts in reverse order, so the last change is taken back first; redo
        // replays the applies in original order, and both redraw when a callback is given.
        undo.Push(new LambdaUndo(tenBuoc,
            () => { for (int i = hoan.Count - 1; i >= 0; i--) hoan[i](); redraw?.Invoke(); },
            () => { foreach (var a in lam) a(); redraw?.Invoke(); }));
        redraw?.Invoke();
        // Counts fixes applied, e.g. five findings of which two are extras returns 3.
        return lam.Count;
    }

    /// <summary>
    /// Gợi ý ánh xạ LAYTRANS cho các lớp không có trong chuẩn.
    /// </summary>
    public static string LayTransTemplate(IReadOnlyList<StandardsFinding> findings)
    {
        // Only LayerExtra findings feed the template: extras "A" and "B" give "A=?;B=?".
        var ten = findings.Where(f => f.Issue == StandardsIssue.LayerExtra).Select(f => f.Target).ToList();
        // No extras gives an empty string, which Report uses to skip its LAYTRANS line.
        return ten.Count > 0 ? string.Join(";", ten.Select(n => n + "=?")) : "";
    }

    /// <summary>Báo cáo dạng văn bản cho dòng lệnh.</summary>
    public static IReadOnlyList<string> Report(IReadOnlyList<StandardsFinding> findings, string standardName, int toiDa = 60)
    {
        // A null, empty or whitespace standard name falls back to a generic word in the header.
        string ten = string.IsNullOrWhiteSpace(standardName) ? "chuẩn" : standardName;
        // No findings produces a single line saying there are no deviations.
        if (findings.Count == 0) return new[] { $"Đối chiếu {ten}: không có sai lệch." };

        // The header counts fixable findings across the whole list, not only the ones shown.
        int tuDong = findings.Count(f => f.CanFix);
        var dong = new List<string>
        {
            $"Đối chiếu {ten}: {findings.Count} sai lệch ({tuDong} chỗ sửa tự động được).",
        };
        // toiDa caps the listed items: 75 findings with toiDa 60 lists items 1 to 60, then a line
        // saying 15 more.
        for (int i = 0; i < findings.Count && i < toiDa; i++)
        {
            var f = findings[i];
            dong.Add($"  {i + 1}. [{(f.CanFix ? "sửa được" : "sửa tay")}] {f.Message} — {f.Suggestion}");
        }
        if (findings.Count > toiDa) dong.Add($"  … còn {findings.Count - toiDa} dòng nữa.");

        string chuyen = LayTransTemplate(findings);
        // The LAYTRANS suggestion is built from the full list, including findings beyond the toiDa
        // cap.
        if (chuyen.Length > 0) dong.Add($"  Ánh xạ lớp gợi ý cho LAYTRANS: {chuyen}");
        return dong;
    }

    /// <summary>
    /// Builds the human-readable "expected" text for a layer rule: each enforced property as a
    /// comma-separated phrase, or a fixed sentence when the rule only names the layer.
    /// </summary>
    private static string Mo(LayerRule rule)
    {
        var dong = new List<string>();
        if (rule.ColorIndex is { } ma) dong.Add($"màu {AciColor.Describe(ma)}");
        if (rule.Linetype is { Length: > 0 } n) dong.Add($"nét {n}");
        if (rule.LineweightMm is { } d) dong.Add($"dày {So(d)} mm");
        return dong.Count > 0 ? string.Join(", ", dong) : "chuẩn chỉ đòi có tên";
    }

    /// <summary>
    /// Same scheme for text styles: font, then height, each only when the rule sets it.
    /// </summary>
    private static string Mo(TextStyleRule rule)
    {
        var dong = new List<string>();
        if (rule.FontName is { Length: > 0 } phong) dong.Add($"phông {phong}");
        if (rule.HeightMm is { } cao) dong.Add($"cao {So(cao)} mm");
        return dong.Count > 0 ? string.Join(", ", dong) : "chuẩn chỉ đòi có tên";
    }

    /// <summary>
    /// Same scheme for dimension styles: text height, then arrow size.
    /// </summary>
    private static string Mo(DimStyleRule rule)
    {
        var dong = new List<string>();
        if (rule.TextHeightMm is { } chu) dong.Add($"cao chữ {So(chu)} mm");
        if (rule.ArrowSizeMm is { } mui) dong.Add($"mũi tên {So(mui)} mm");
        return dong.Count > 0 ? string.Join(", ", dong) : "chuẩn chỉ đòi có tên";
    }

    /// <summary>
    /// Formats with invariant culture and at most four decimals, so the separator is always a dot:
    /// 0.25 → "0.25", 2.0 → "2", 0.123456 → "0.1235".
    /// </summary>
    private static string So(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}

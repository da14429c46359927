using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Hộp thoại chỉnh hatch đã có (HATCHEDIT): dựng lại tham số <see cref="HatchDraft"/> từ hatch rồi áp lại sau lần sửa.
/// </summary>
public static class HatchEditDialog
{
    /// <summary>
    /// Dựng HatchDraft từ hatch đang có — mặc định của HATCHEDIT là "giữ nguyên mọi thứ".
    /// <see cref="HatchDraft.InheritSourceOrigin"/> giữ gốc mẫu của hatch, không ghi đè bằng Insbase/0,0.
    /// </summary>
    public static HatchDraft DraftFrom(CadHatch hatch, DraftingSettings settings, string layerName)
    {
        // HatchDraft.From seeds every field from the drawing settings first, so anything Inherit
        // and the lines below do not overwrite keeps the current-settings value.
        var d = HatchDraft.From(settings);
        d.InheritSourceOrigin = true;
        HatchDialogEngine.Inherit(d, hatch, layerName);
        d.Associative = hatch.IsAssociative;
        d.Annotative = hatch.IsAnnotative;
        d.IslandDetection = true;
        // Stored island styles outside 0..2 are clamped into the enum range rather than cast
        // blindly; 5 becomes 2 and -1 becomes 0.
        d.IslandStyle = (HatchIslandStyle)Math.Clamp(hatch.IslandStyle, 0, 2);

        // Suốt ánh nằm riêng trên CadHatch (Transparency/FillOpacity), không có trong HatchDraft — khi chế độ
        // suốt là kiểu cũ với trị 0 thì độ trong suốt thật nằm ở FillOpacity, nên dựng lại từ đó để không mất
        // độ trong suốt alpha mà không báo.
        var ct = hatch.TransparencyMode;
        // Only the legacy mode with zero Transparency carries its real translucency in
        // FillOpacity; ByLayer, ByBlock or a nonzero legacy value keep the kind that Inherit took
        // from the hatch.
        bool chuanNap = ct == TransparencyMode.Legacy && hatch.Transparency == 0;
        if (chuanNap)
        {
            // An opacity equal to the fill type's default means no explicit transparency was set,
            // so the dialog shows UseCurrent instead of a computed percentage.
            if (hatch.FillOpacity != MacDinhDoDuc(hatch.IsGradientFill))
            {
                d.TransparencyKind = HatchTransparencyKind.Value;
                // Inverse of the Value branch in Apply: FillOpacity 128 gives 100*(127)/255 =
                // 49.8, rounded to 50; the result is capped at 90 so a near-zero opacity still
                // fits the dialog range.
                d.TransparencyValue = Math.Clamp((int)Math.Round(100.0 * (255 - hatch.FillOpacity) / 255.0, MidpointRounding.AwayFromZero), 0, 90);
            }
            else
            {
                d.TransparencyKind = HatchTransparencyKind.UseCurrent;
            }
        }

        return d;
    }

    /// <summary>Trị mặc định của FillOpacity theo loại tô — hatch thường 128, tô chuyển màu 255.</summary>
    private static byte MacDinhDoDuc(bool chuyenSac) => chuyenSac ? (byte)255 : (byte)128;

    /// <summary>
    /// Áp hộp thoại vào hatch đang chỉnh (ghi trực tiếp vào <paramref name="h"/>).
    /// </summary>
    public static bool Apply(HatchDraft d, CadHatch h, CommandContext ctx)
    {
        var before = (CadHatch)h.CloneEntity();
        // The signature before any edit; comparing it to the signature after all edits decides
        // whether anything changed and whether undo is pushed.
        string dauCu = Dau(h);
        var lopCu = h.LayerId;

        if (d.GradientActive)
        {
            h.IsGradient = true;
            // Gradient fills carry the pattern name GRADIENT; the pattern scale, angle and spacing
            // fields are left untouched in this branch.
            h.Pattern = "GRADIENT";
            string tenChuyenSac = GradientNames.FromIndex(d.GradientName);
            h.GradientName = tenChuyenSac;
            h.GradientStyle = GradientNames.StyleOf(tenChuyenSac);
            h.GradientAngleDeg = d.GradientAngle;
            h.GradientCentered = d.GradientCentered;
            h.GradientOneColor = !d.GradientTwoColors;
            h.GradientColorStart = d.GradientColor1;
            h.GradientColorEnd = d.GradientColor2;
            h.GradientTint = Math.Clamp(d.GradientTint, 0, 1);
        }
        else
        {
            string tenMau = d.PatternName;
            h.IsGradient = false;
            // User-file pattern names and built-in names are normalised by different routines, so
            // the catalog check must come first.
            h.Pattern = HatchPatternGeometry.IsUserPattern(tenMau)
                ? HatchPatternGeometry.NormalizeUserName(tenMau) : HatchPatterns.Normalize(tenMau);
            h.PatternAngleDeg = d.Angle;
            // A zero or negative scale from the dialog is ignored and the hatch keeps its previous
            // scale.
            if (d.Scale > 0) h.PatternScale = d.Scale;
            h.PatternDouble = d.Double;
            // Spacing is only meaningful for user-defined line patterns; other types keep the
            // stored spacing.
            if (d.Type == HatchPatternType.UserDefined) h.PatternSpacingMm = d.Spacing;
            h.BackgroundColorIndex = Math.Clamp(d.Background, 0, 255);
        }

        // Màu True Colour → ghi cả xấp xỉ ACI lẫn nguyên trị, để hatch vẫn hiện đúng ngoài tab Màu.
        if (d.ColorRgb is { } rgb)
        {
            // The nearest ACI is written alongside the RGB value so views that only read the
            // colour index still show a close colour.
            h.ColorIndex = Document.MauHienThi.AciGanNhat(rgb);
            h.TrueColorRgb = rgb;
        }
        else if (d.Color is { } aci && aci != h.ColorIndex)
        {
            h.ColorIndex = aci;
            h.TrueColorRgb = null;
        }

        var ten = (d.Layer ?? "").Trim();
        // An empty name or "." leaves the layer unchanged.
        if (ten.Length > 0 && ten != ".")
        {
            // HatchDraft.Layer là tên lớp — nếu chưa có lớp đó thì tạo.
            if (!string.Equals(ctx.Document.Layers.FirstOrDefault(l => l.Id == h.LayerId)?.Name, ten, StringComparison.Ordinal))
                h.LayerId = ctx.Document.GetOrCreateLayer(ten).Id;
        }

        switch (d.TransparencyKind)
        {
            case HatchTransparencyKind.ByLayer:
                h.TransparencyMode = TransparencyMode.ByLayer;
                h.Transparency = 0;
                // FillOpacity is reset to the default for the new fill type, so a later DraftFrom
                // reads this hatch as having no explicit transparency.
                h.FillOpacity = MacDinhDoDuc(d.GradientActive);
                break;
            case HatchTransparencyKind.ByBlock:
                h.TransparencyMode = TransparencyMode.ByBlock;
                h.Transparency = 0;
                h.FillOpacity = MacDinhDoDuc(d.GradientActive);
                break;
            case HatchTransparencyKind.Value:
                h.TransparencyMode = TransparencyMode.Legacy;
                h.Transparency = 0;
                int an = Math.Clamp(d.TransparencyValue, 0, 90);
                // Percentage to opacity: 50 gives 255*50/100 = 127.5, rounded away from zero to
                // 128; 90, the cap, gives 25.5 rounded to 26.
                h.FillOpacity = (byte)Math.Clamp((int)Math.Round(255.0 * (100 - an) / 100.0, MidpointRounding.AwayFromZero), 0, 255);
                break;
            default:
                // UseCurrent — trả về trị chuẩn kiểu cũ với độ đục mặc định.
                if (h.TransparencyMode != TransparencyMode.Legacy || h.Transparency != 0)
                {
                    h.TransparencyMode = TransparencyMode.Legacy;
                    h.Transparency = 0;
                }
                h.FillOpacity = MacDinhDoDuc(d.GradientActive);
                break;
        }

        if (d.OriginKind == HatchOriginKind.Specified)
        {
            if (d.DefaultToExtents)
            {
                // Extents are taken from the first stitched loop only, not from the whole stitched
                // boundary.
                var cacVong = HatchIslands.SplitStitched(h.Boundary);
                var vong = cacVong.Count > 0 ? cacVong[0] : h.Boundary;
                // The corner index is clamped to 1..5 in GocTheoHopBao's order: 1 lower-left, 2
                // lower-right, 3 upper-right, 4 upper-left, 5 centre.
                if (vong.Count > 0) h.PatternOrigin = GocTheoHopBao(vong, Math.Clamp(d.ExtentsCorner, 1, 5));
            }
            else
            {
                h.PatternOrigin = d.OriginPoint;
            }
        }
        else if (HporiginCommand.TryParseOrigin(ctx.Settings.HporiginPath ?? "", out double hox, out double hoy))
        {
            h.PatternOrigin = new Vec2(hox, hoy);
        }
        else
        {
            h.PatternOrigin = Vec2.Zero;
        }
        h.IsAnnotative = d.Annotative;

        // Turning association off clears the boundary links; that list is part of the signature,
        // so this alone counts as a change.
        if (!d.Associative && h.BoundaryEntityIds.Count > 0)
            h.BoundaryEntityIds = new List<Guid>();

        // With island detection off, style 2 is used.
        int island = d.IslandDetection ? (int)d.IslandStyle : 2;
        // Refilling by island style modifies h directly, so it has to run before the after
        // signature and the after clone are taken.
        if (island != h.IslandStyle) HatchAssociation.DoLaiTheoKieuDao(ctx.Document, h, island);

        // An unchanged signature returns false and pushes no undo step.
        if (Dau(h) == dauCu) return false;

        // DoLaiTheoKieuDao đã sửa h trực tiếp, đọc lại sau là "after".
        var after = (CadHatch)h.CloneEntity();
        var lopMoi = h.LayerId;
        // The geometry step and the layer step share one group so a single undo reverts both.
        ctx.Undo.BeginGroup();
        try
        {
            ctx.PushGeometryUndo(h, before, after, "HATCHEDIT");
            // The layer change gets its own undo step.
            if (lopCu != lopMoi)
                ctx.Undo.Push(new Undo.LambdaUndo("HATCHEDIT", () => { h.LayerId = lopCu; ctx.Redraw(); }, () => { h.LayerId = lopMoi; ctx.Redraw(); }));
        }
        finally { ctx.Undo.EndGroup("HATCHEDIT"); }
        ctx.Msg($"HATCHEDIT — {h.Pattern}, scale {HatchEditCommand.FormatScale(h.PatternScale)}.");
        ctx.Redraw();
        return true;
    }

    /// <summary>Điểm mốc khối bao của một vòng biên → Vec2.</summary>
    private static Vec2 GocTheoHopBao(IReadOnlyList<Vec2> vong, int moc)
    {
        double tx = vong.Min(p => p.X), xx = vong.Max(p => p.X), ty = vong.Min(p => p.Y), xy = vong.Max(p => p.Y);
        return moc switch
        {
            1 => new Vec2(tx, ty),
            2 => new Vec2(xx, ty),
            3 => new Vec2(xx, xy),
            4 => new Vec2(tx, xy),
            _ => new Vec2((tx + xx) / 2, (ty + xy) / 2),
        };
    }

    /// <summary>
    /// Change-detection signature: every field Apply may write, joined with '|'. A new field edited
    /// by Apply must be added here or its edits will be treated as no change.
    /// </summary>
    private static string Dau(CadHatch h)
        => string.Join('|', h.Pattern, h.IsGradient,
            h.PatternScale, h.PatternAngleDeg, h.PatternDouble, h.PatternSpacingMm,
            h.PatternOrigin.X, h.PatternOrigin.Y, h.ColorIndex, h.TrueColorRgb, h.LayerId, h.BackgroundColorIndex,
            h.TransparencyMode, h.Transparency, h.FillOpacity,
            h.GradientName, h.GradientStyle, h.GradientAngleDeg, h.GradientCentered, h.GradientOneColor,
            h.GradientColorStart, h.GradientColorEnd, h.GradientTint,
            h.IslandStyle, h.IsAnnotative, string.Join(',', h.BoundaryEntityIds));
}

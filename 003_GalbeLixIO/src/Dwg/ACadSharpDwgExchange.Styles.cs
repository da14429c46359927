/*
 * Moves block definitions, text styles and dimension styles between the app's ProjectDocument and
 * an ACadSharp CadDocument, with conversion helpers for three-point arcs, colours and lineweights.
 * Import methods read the CAD tables into doc and export methods create or update entries in the
 * CAD tables from doc. Both directions use paired converters, such as ToAcColor/FromAcColor,
 * ToAcLineweight/FromAcLineweight and BuildPostFix/ParsePostFix, so a round trip can restore
 * values. Where a DWG field cannot hold a value, it goes into XData under an app id and is read
 * back on import, as with non-listed font names and the angular-decimal-places marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using GalbeLix.Aec;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;

namespace GalbeLix.IO.Dwg;

/// <summary>
/// The real 2-way DWG exchange built on ACadSharp.
/// Unknown entity types are skipped and counted rather than failing the whole file.
/// </summary>
public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    // ---------- Blocks ----------

    private static void ImportBlockDefinitions(ProjectDocument doc, CadDocument cad,
        Dictionary<string, int>? skipped = null, bool kieuDaoDocDuoc = false, HashSet<string>? boQua = null)
    {
        // Each block record passes three filters in order: reserved or xref-related names, names
        // listed in boQua, and names that doc.Blocks already has. The existing definition in doc
        // is never overwritten.
        foreach (var block in cad.BlockRecords)
        {
            if (IsReservedBlockName(block.Name) || LaKhoiXref(block) || LaKhoiPhuThuocXref(block)) continue;
            if (boQua != null && boQua.Contains(block.Name)) continue;
            if (doc.Blocks.ContainsKey(block.Name)) continue;

            var entities = new List<Entity>();
            foreach (var acEntity in block.Entities)
            {
                // Invisible entities are dropped before mapping, so they are neither stored nor
                // counted as skipped.
                if (acEntity.IsInvisible) continue;
                // The layer is looked up or created before the mapping result is known, so an
                // entity that later fails to map can still add its layer to doc.
                var layer = doc.GetOrCreateLayer(TenLopTuTep(acEntity.Layer?.Name));
                // Mapped block entities are put on doc.ActiveLevelId and the resolved layer, not
                // on any level taken from the file.
                var mapped = MapAcEntity(acEntity, layer.Id, doc.ActiveLevelId, kieuDaoDocDuoc);
                if (mapped != null)
                {
                    entities.Add(mapped);
                }
                else if (skipped != null)
                {
                    // Unmapped entities are tallied by kind, for example two unknown solids give
                    // skipped["<kind>"] == 2. Counting only happens when the caller passes a
                    // dictionary.
                    var kind = AcEntityKindName(acEntity);
                    skipped[kind] = skipped.TryGetValue(kind, out var count) ? count + 1 : 1;
                }
            }

            // The base point is read before DoiVeGocKhoi runs on the entity list, and the same
            // value is stored on the definition.
            var basePoint = DiemGocKhoi(block);
            DoiVeGocKhoi(entities, basePoint);
            // A block left with no mappable entities is not registered at all.
            if (entities.Count > 0)
                doc.Blocks[block.Name] = new BlockDefinition
                {
                    Name = block.Name,
                    Entities = entities,
                    BasePoint = basePoint,
                };
        }
    }

    /// <summary>
    /// Null-safe: a null name fails both tests and returns false. The paper-space check is a prefix
    /// test, so "*Paper_Space0" also counts as reserved.
    /// </summary>
    internal static bool IsReservedBlockName(string name) =>
        string.Equals(name, "*Model_Space", StringComparison.OrdinalIgnoreCase) ||
        name?.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase) == true;

    // ---------- Arcs ----------

    private static Vec2 PointOnArc(ACadSharp.Entities.Arc arc, double angle)
    {
        var center = arc.Center;
        // The angle is in radians, measured counter-clockwise from +X. The result is 2D, and the
        // arc's Z and normal are not used.
        return new Vec2(center.X + arc.Radius * Math.Cos(angle), center.Y + arc.Radius * Math.Sin(angle));
    }

    /// <summary>
    /// Turns a three-point CadArc into a DWG center/radius arc. Returns false with acArc null when
    /// the points are collinear or the circle degenerates.
    /// </summary>
    private static bool TryCreateAcArc(CadArc arc,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ACadSharp.Entities.Arc? acArc)
    {
        acArc = null;
        if (!TryCircumcircle(arc.Start, arc.Mid, arc.End, out var center, out var radius))
            return false;

        // Atan2 gives angles in (-π, π]. The differences below are normalised so the sweep is
        // compared on [0, 2π).
        var startAngle = Math.Atan2(arc.Start.Y - center.Y, arc.Start.X - center.X);
        var midAngle = Math.Atan2(arc.Mid.Y - center.Y, arc.Mid.X - center.X);
        var endAngle = Math.Atan2(arc.End.Y - center.Y, arc.End.X - center.X);
        // Example: Start (1,0), Mid (0,1), End (-1,0) on the unit circle gives angles 0, π/2 and
        // π. The sweep is π and toMid is π/2, so no swap is made.
        var sweep = NormalizePositive(endAngle - startAngle);
        var toMid = NormalizePositive(midAngle - startAngle);

        // DWG arcs always run counter-clockwise: if the mid point is not on that sweep, swap the ends.
        double from = startAngle, to = endAngle;
        // With Mid at (0,-1) instead, toMid = 3π/2 > π, so the ends swap. The arc then runs
        // counter-clockwise from π to 0 through 3π/2, passing the mid point. The 1e-9 slack keeps
        // a mid point lying exactly on the end from forcing a swap.
        if (toMid > sweep + 1e-9)
        {
            from = endAngle;
            to = startAngle;
        }

        acArc = new ACadSharp.Entities.Arc(new CSMath.XYZ(center.X, center.Y, 0), radius, from, to);
        return true;
    }

    private static double NormalizePositive(double radians)
    {
        // The remainder keeps the sign of the input in C#. That is why a negative result is
        // shifted up, for example -π/2 becomes 3π/2.
        var result = radians % (2 * Math.PI);
        if (result < 0) result += 2 * Math.PI;
        return result;
    }

    private static bool TryCircumcircle(Vec2 a, Vec2 b, Vec2 c, out Vec2 center, out double radius)
    {
        center = default;
        radius = 0;
        // d is twice the signed area term of the triangle. Near zero the points are collinear or
        // coincide, and there is no finite circumcircle.
        var d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(d) < 1e-12) return false;

        var aa = a.X * a.X + a.Y * a.Y;
        var bb = b.X * b.X + b.Y * b.Y;
        var cc = c.X * c.X + c.Y * c.Y;
        // Standard circumcentre formula. Worked example: a(1,0), b(0,1), c(-1,0) give d = 4 and aa
        // = bb = cc = 1, so both numerators sum to 0 and the centre is (0,0).
        center = new Vec2(
            (aa * (b.Y - c.Y) + bb * (c.Y - a.Y) + cc * (a.Y - b.Y)) / d,
            (aa * (c.X - b.X) + bb * (a.X - c.X) + cc * (b.X - a.X)) / d);
        radius = Vec2.Distance(center, a);
        // Rejects circles whose radius is effectively zero even when d passed.
        return radius > 1e-9;
    }

    // ---------- Export: our document -> AutoCAD database ----------

    private static void EnsureTextStyles(CadDocument cad, ProjectDocument doc)
    {
        // Styles missing from the CAD table are created first, so the indexer below always finds
        // an entry. Existing entries are updated in place, and blank names are skipped.
        foreach (var (name, style) in doc.TextStyles.Styles)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (!cad.TextStyles.Contains(name))
                cad.TextStyles.Add(new ACadSharp.Tables.TextStyle(name));
            var textStyle = cad.TextStyles[name];
            // Only a non-blank font name rejected by LegacyVietnameseFont.LaTepPhong goes into the
            // XData path. Null, blank or accepted names are written straight to Filename.
            if (!string.IsNullOrWhiteSpace(style.FontName) &&
                !LegacyVietnameseFont.LaTepPhong(style.FontName))
            {
                // Phông ngoài danh mục that: giữ rỗng trên DWG, để tên phông trong XData của ứng dụng.
                textStyle.Filename = "";
                // XData is added only when absent for this app id, so re-exporting over an
                // existing style keeps the first stored font record. TrueTypeFlags falls back to
                // 34 when unset.
                if (!textStyle.ExtendedData.ContainsKey(cad.AppIds[AppAcad]))
                    textStyle.ExtendedData.Add(cad.AppIds[AppAcad],
                        new ACadSharp.XData.ExtendedData(new[]
                        {
                            (ACadSharp.XData.ExtendedDataRecord)new ACadSharp.XData.ExtendedDataString(
                                style.FontName!.Trim()),
                            new ACadSharp.XData.ExtendedDataInteger32(style.TrueTypeFlags ?? 34),
                        }));
            }
            else
            {
                textStyle.Filename = style.FontName;
            }
            // A blank big-font name leaves whatever BigFontFilename the CAD style already had.
            if (!string.IsNullOrWhiteSpace(style.BigFontName))
                textStyle.BigFontFilename = style.BigFontName;
            textStyle.Height = style.HeightMm;
            // A non-positive width factor is written as 1. The oblique angle is converted from
            // degrees to radians, so 15° becomes about 0.2618.
            textStyle.Width = style.WidthFactor > 0 ? style.WidthFactor : 1;
            textStyle.ObliqueAngle = style.ObliqueAngleDeg * Math.PI / 180.0;
        }
        // Runs once after every style has been written, not per style.
        GhiPhongMacDinh(cad);
    }

    /// <summary>
    /// Returns null for a blank name or a name the CAD table does not contain, so callers never hit
    /// a missing-key lookup.
    /// </summary>
    private static ACadSharp.Tables.TextStyle? ResolveTextStyle(CadDocument cad, string? name) =>
        !string.IsNullOrWhiteSpace(name) && cad.TextStyles.Contains(name!) ? cad.TextStyles[name!] : null;

    private static void ImportTextStyles(ProjectDocument doc, CadDocument cad)
    {
        foreach (var b in cad.TextStyles)
        {
            if (string.IsNullOrWhiteSpace(b.Name)) continue;
            // Save is called once per non-blank CAD style. FontName is emptied when
            // LaPhongMacDinhCuaTa accepts the style, and otherwise comes from TenPhongKhiNhap.
            // Non-positive height becomes 0 and non-positive width becomes 1. The oblique angle
            // goes back from radians to degrees.
            doc.TextStyles.Save(new TextStyleDefinition
            {
                Name = b.Name,
                FontName = LaPhongMacDinhCuaTa(b) ? "" : TenPhongKhiNhap(b),
                BigFontName = b.BigFontFilename ?? "",
                TrueTypeFlags = DocHoTrueType(b).Item2,
                HeightMm = b.Height > 0 ? b.Height : 0,
                WidthFactor = b.Width > 0 ? b.Width : 1,
                ObliqueAngleDeg = b.ObliqueAngle * 180.0 / Math.PI,
            });
        }
    }

    // ---------- DimensionStyle ----------

    private static void EnsureDimStyles(CadDocument cad, ProjectDocument doc)
    {
        // Each style is created if missing, then fully overwritten by ApplyDimStyle, then given
        // the angular marker when needed.
        foreach (var (name, style) in doc.DimStyles.Styles)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (!cad.DimensionStyles.Contains(name))
                cad.DimensionStyles.Add(new ACadSharp.Tables.DimensionStyle(name));
            ApplyDimStyle(cad.DimensionStyles[name], style);
            GhiDimadecTheoDai(cad, cad.DimensionStyles[name], style);
        }
    }

    private static void GhiDimadecTheoDai(CadDocument cad, ACadSharp.Tables.DimensionStyle ra, DimStyleDefinition style)
    {
        // Only a negative AngularDecimalPlaces (the "theo dài" setting) writes a marker.
        // ApplyDimStyle has already written a clamped numeric value, and the marker lets
        // ImportDimStyles restore -1.
        if (style.AngularDecimalPlaces >= 0)
            return;
        // The app id must be registered in the CAD table before it can key XData.
        if (!cad.AppIds.Contains(AppKieuKichThuoc))
            cad.AppIds.Add(new ACadSharp.Tables.AppId(AppKieuKichThuoc));
        if (!ra.ExtendedData.ContainsKey(cad.AppIds[AppKieuKichThuoc]))
            ra.ExtendedData.Add(cad.AppIds[AppKieuKichThuoc],
                new ACadSharp.XData.ExtendedData(
                    new ACadSharp.XData.ExtendedDataRecord[] { new ACadSharp.XData.ExtendedDataString(KhoaDimadecTheoDai) }));
    }

    /// <summary>Kiểu kích thước có dấu ADEC "theo dài" trong XData của ứng dụng.</summary>
    private static bool DocDimadecTheoDai(ACadSharp.Tables.DimensionStyle tep)
    {
        // True only when some string record under AppKieuKichThuoc equals KhoaDimadecTheoDai.
        // Other records under that app id are ignored.
        if (tep.ExtendedData.TryGet(AppKieuKichThuoc, out var du))
            return du.Records.OfType<ACadSharp.XData.ExtendedDataString>()
                .Any(r => r.Value == KhoaDimadecTheoDai);
        return false;
    }

    /// <summary>
    /// Same lookup rule as ResolveTextStyle: null for blank or absent names.
    /// </summary>
    private static ACadSharp.Tables.DimensionStyle? ResolveDimStyle(CadDocument cad, string? name) =>
        !string.IsNullOrWhiteSpace(name) && cad.DimensionStyles.Contains(name!) ? cad.DimensionStyles[name!] : null;

    private static void ApplyDimStyle(ACadSharp.Tables.DimensionStyle target, DimStyleDefinition style)
    {
        target.TextHeight = style.TextHeightMm;
        target.ArrowSize = style.ArrowSizeMm;
        target.ExtensionLineOffset = style.ExtLineOffsetMm;
        target.ExtensionLineExtension = style.ExtLineExtendMm;
        target.DimensionLineExtension = style.DimLineExtendMm;
        target.DimensionLineGap = style.TextGapMm;
        target.ScaleFactor = style.OverallScale;
        target.Rounding = style.RoundingMm;
        // DecimalPlaces is clamped to 0..8 before the short cast, so 10 is written as 8 and -2 as
        // 0.
        target.DecimalPlaces = (short)Math.Clamp(style.DecimalPlaces, 0, 8);
        target.DecimalSeparator = style.DecimalSeparator;
        // Suffix and template are merged into one DWG post-fix string. ParsePostFix splits it
        // again on import.
        target.PostFix = BuildPostFix(style);
        target.TextVerticalAlignment = style.TextVerticalPlacement switch
        {
            GalbeLix.Core.Document.DimTextVerticalPlacement.Center => ACadSharp.Tables.DimensionTextVerticalAlignment.Centered,
            GalbeLix.Core.Document.DimTextVerticalPlacement.Below => ACadSharp.Tables.DimensionTextVerticalAlignment.Below,
            _ => ACadSharp.Tables.DimensionTextVerticalAlignment.Above,
        };
        target.TextInsideHorizontal = style.TextOrientation
            == GalbeLix.Core.Document.DimTextOrientation.Horizontal;
        target.TextOutsideHorizontal = style.TextOrientationOutside
            == GalbeLix.Core.Document.DimTextOrientation.Horizontal;
        target.TextMovement = style.TextMoveMode switch
        {
            GalbeLix.Core.Document.DimTextMoveMode.LeaderAdded => ACadSharp.Tables.TextMovement.AddLederWhenDimensionTextIsMoved,
            GalbeLix.Core.Document.DimTextMoveMode.MoveTextOnly => ACadSharp.Tables.TextMovement.MoveTextFreely,
            _ => ACadSharp.Tables.TextMovement.MoveDimensionLineWithText,
        };
        target.TextHorizontalAlignment = style.TextHorizontalPlacement switch
        {
            GalbeLix.Core.Document.DimTextHorizontalPlacement.FirstExtensionLine => ACadSharp.Tables.DimensionTextHorizontalAlignment.NextToFirstExtensionLine,
            GalbeLix.Core.Document.DimTextHorizontalPlacement.SecondExtensionLine => ACadSharp.Tables.DimensionTextHorizontalAlignment.NextToSecondExtensionLine,
            GalbeLix.Core.Document.DimTextHorizontalPlacement.Extension1WithLeader => ACadSharp.Tables.DimensionTextHorizontalAlignment.OverFirstExtensionLine,
            GalbeLix.Core.Document.DimTextHorizontalPlacement.Extension2WithLeader => ACadSharp.Tables.DimensionTextHorizontalAlignment.OverSecondExtensionLine,
            _ => ACadSharp.Tables.DimensionTextHorizontalAlignment.Centered,
        };
        // TickSize is not a universal arrow size — only set it when the style really uses ticks,
        // otherwise it gets written even to arrow styles and misleads other readers.
        target.TickSize = style.ArrowheadKind == GalbeLix.Core.Document.DimArrowheadKind.Tick
            ? style.EffectiveTickSizeMm() : 0;
        // A zero MeasurementScale is treated as 1. The DWG linear factor is the unit factor times
        // this scale, and ImportDimStyles divides the unit factor back out.
        var measure = style.MeasurementScale != 0 ? style.MeasurementScale : 1.0;
        target.LinearScaleFactor = style.UnitFactor() * measure;
        // Maps to the DWG zero-suppression bits (4 = leading, 8 = trailing). When neither is set,
        // the feet-and-inches option is written, which has neither decimal bit.
        target.ZeroHandling = (style.SuppressLeadingZero, style.SuppressTrailingZeros) switch
        {
            (true, true) => ACadSharp.Tables.ZeroHandling.SuppressDecimalLeadingAndTrailingZeroes,
            (true, false) => ACadSharp.Tables.ZeroHandling.SuppressDecimalLeadingZeroes,
            (false, true) => ACadSharp.Tables.ZeroHandling.SuppressDecimalTrailingZeroes,
            _ => ACadSharp.Tables.ZeroHandling.SuppressZeroFeetAndInches,
        };
        // EffectiveAngularDecimalPlaces is clamped to 0..8. The "-1" case is carried separately by
        // the XData marker.
        target.AngularDecimalPlaces = (short)Math.Clamp(style.EffectiveAngularDecimalPlaces(), 0, 8);
        target.AngularUnit = style.AngularUnit switch
        {
            GalbeLix.Core.Document.DimAngularUnit.DegreesMinutesSeconds => ACadSharp.Types.Units.AngularUnitFormat.DegreesMinutesSeconds,
            GalbeLix.Core.Document.DimAngularUnit.Radians => ACadSharp.Types.Units.AngularUnitFormat.Radians,
            _ => ACadSharp.Types.Units.AngularUnitFormat.DecimalDegrees,
        };
        target.AngularZeroHandling = style.EffectiveSuppressAngularTrailingZeros() ? ACadSharp.Tables.AngularZeroHandling.SuppressTrailingZeroes : ACadSharp.Tables.AngularZeroHandling.DisplayAll;
        target.DimensionLineColor = ToAcColor(style.DimLineColor);
        target.ExtensionLineColor = ToAcColor(style.ExtLineColor);
        target.TextColor = ToAcColor(style.TextColor);
        target.DimensionLineWeight = ToAcLineweight(style.DimLineWeight);
        target.ExtensionLineWeight = ToAcLineweight(style.ExtLineWeight);
    }

    private static void ImportDimStyles(ProjectDocument doc, CadDocument cad)
    {
        foreach (var b in cad.DimensionStyles)
        {
            if (string.IsNullOrWhiteSpace(b.Name)) continue;
            var (suffix, template) = ParsePostFix(b.PostFix);
            // A zero (or near-zero) linear factor is read as 1. Only 0.001 and 0.1 map to meters
            // and centimetres, and anything else is millimetres. The remainder becomes
            // MeasurementScale, so factor = UnitFactorOf(unit) × measure, matching ApplyDimStyle.
            var factor = Math.Abs(b.LinearScaleFactor) < 1e-12 ? 1.0 : b.LinearScaleFactor;
            var unit = FromLinearScaleFactor(factor);
            var measure = factor / UnitFactorOf(unit);
            // The tick size is kept only when positive and different from ArrowSize. Equal values
            // give TickSizeMm 0 while ArrowheadKind below still becomes Tick.
            var tick = b.TickSize > 0 && Math.Abs(b.TickSize - b.ArrowSize) > 1e-9 ? b.TickSize : 0.0;
            // Bits follow the DWG zero-suppression value. For example 12 sets both suppressLz and
            // suppressTz, 4 sets only the leading flag, and 0 sets neither.
            var zh = (int)b.ZeroHandling;
            var suppressLz = (zh & 4) != 0; // SuppressDecimalLeadingZeroes
            var suppressTz = (zh & 8) != 0; // SuppressDecimalTrailingZeroes
            var suppressAngular = b.AngularZeroHandling
                is ACadSharp.Tables.AngularZeroHandling.SuppressTrailingZeroes
                or ACadSharp.Tables.AngularZeroHandling.SuppressAll;

            doc.DimStyles.Save(new DimStyleDefinition
            {
                Name = b.Name,
                TextHeightMm = b.TextHeight > 0 ? b.TextHeight : CaoChuKetCau,
                ArrowSizeMm = b.ArrowSize > 0 ? b.ArrowSize : 100,
                ExtLineOffsetMm = b.ExtensionLineOffset,
                ExtLineExtendMm = b.ExtensionLineExtension,
                DimLineExtendMm = b.DimensionLineExtension,
                TextGapMm = b.DimensionLineGap,
                TextVerticalPlacement = b.TextVerticalAlignment switch
                {
                    ACadSharp.Tables.DimensionTextVerticalAlignment.Centered => GalbeLix.Core.Document.DimTextVerticalPlacement.Center,
                    ACadSharp.Tables.DimensionTextVerticalAlignment.Below => GalbeLix.Core.Document.DimTextVerticalPlacement.Below,
                    _ => GalbeLix.Core.Document.DimTextVerticalPlacement.Above,
                },
                TextOrientation = b.TextInsideHorizontal
                    ? GalbeLix.Core.Document.DimTextOrientation.Horizontal
                    : GalbeLix.Core.Document.DimTextOrientation.AlignedWithDimensionLine,
                TextOrientationOutside = b.TextOutsideHorizontal
                    ? GalbeLix.Core.Document.DimTextOrientation.Horizontal
                    : GalbeLix.Core.Document.DimTextOrientation.AlignedWithDimensionLine,
                TextMoveMode = b.TextMovement switch
                {
                    ACadSharp.Tables.TextMovement.AddLederWhenDimensionTextIsMoved => GalbeLix.Core.Document.DimTextMoveMode.LeaderAdded,
                    ACadSharp.Tables.TextMovement.MoveTextFreely => GalbeLix.Core.Document.DimTextMoveMode.MoveTextOnly,
                    _ => GalbeLix.Core.Document.DimTextMoveMode.MoveWithDimLine,
                },
                TextHorizontalPlacement = b.TextHorizontalAlignment switch
                {
                    ACadSharp.Tables.DimensionTextHorizontalAlignment.NextToFirstExtensionLine => GalbeLix.Core.Document.DimTextHorizontalPlacement.FirstExtensionLine,
                    ACadSharp.Tables.DimensionTextHorizontalAlignment.NextToSecondExtensionLine => GalbeLix.Core.Document.DimTextHorizontalPlacement.SecondExtensionLine,
                    ACadSharp.Tables.DimensionTextHorizontalAlignment.OverFirstExtensionLine => GalbeLix.Core.Document.DimTextHorizontalPlacement.Extension1WithLeader,
                    ACadSharp.Tables.DimensionTextHorizontalAlignment.OverSecondExtensionLine => GalbeLix.Core.Document.DimTextHorizontalPlacement.Extension2WithLeader,
                    _ => GalbeLix.Core.Document.DimTextHorizontalPlacement.Centered,
                },
                ArrowheadKind = b.TickSize > 0 ? GalbeLix.Core.Document.DimArrowheadKind.Tick : GalbeLix.Core.Document.DimArrowheadKind.Standard,
                TickSizeMm = tick,
                LinearUnit = unit,
                MeasurementScale = measure,
                SuppressLeadingZero = suppressLz,
                SuppressTrailingZeros = suppressTz,
                DecimalPlaces = b.DecimalPlaces,
                AngularDecimalPlaces = b.AngularDecimalPlaces < 0 || DocDimadecTheoDai(b)
                    ? -1
                    : b.AngularDecimalPlaces,
                AngularUnit = b.AngularUnit switch
                {
                    ACadSharp.Types.Units.AngularUnitFormat.DegreesMinutesSeconds => GalbeLix.Core.Document.DimAngularUnit.DegreesMinutesSeconds,
                    ACadSharp.Types.Units.AngularUnitFormat.Radians => GalbeLix.Core.Document.DimAngularUnit.Radians,
                    _ => GalbeLix.Core.Document.DimAngularUnit.Degrees,
                },
                SuppressAngularTrailingZeros = suppressAngular == suppressTz
                    ? GalbeLix.Core.Document.DimAngularZeroSuppression.Inherit
                    : suppressAngular
                        ? GalbeLix.Core.Document.DimAngularZeroSuppression.SuppressAll
                        : GalbeLix.Core.Document.DimAngularZeroSuppression.ShowAll,
                DecimalSeparator = b.DecimalSeparator == 0 ? '.' : b.DecimalSeparator,
                UnitSuffix = suffix,
                MeasurementTextTemplate = template,
                RoundingMm = b.Rounding,
                OverallScale = b.ScaleFactor > 0 ? b.ScaleFactor : 1,
                DimLineColor = FromAcColor(b.DimensionLineColor),
                ExtLineColor = FromAcColor(b.ExtensionLineColor),
                TextColor = FromAcColor(b.TextColor),
                DimLineWeight = FromAcLineweight(b.DimensionLineWeight),
                ExtLineWeight = FromAcLineweight(b.ExtensionLineWeight),
            });
        }
    }

    /// <summary>
    /// Examples: template "R=&lt;&gt;" with suffix "mm" gives "R=&lt;&gt;mm". No template and
    /// suffix "m" gives "&lt;&gt;m". No template and no suffix gives "". A template without
    /// "&lt;&gt;" is ignored.
    /// </summary>
    private static string BuildPostFix(DimStyleDefinition style)
    {
        var template = style.MeasurementTextTemplate;
        // Every "<>" in the template gets the suffix appended, not just the first.
        if (!string.IsNullOrEmpty(template) && template.Contains("<>", StringComparison.Ordinal))
            return template.Replace("<>", "<>" + style.UnitSuffix, StringComparison.Ordinal);
        return string.IsNullOrEmpty(style.UnitSuffix) ? "" : "<>" + style.UnitSuffix;
    }

    /// <summary>
    /// Reverses BuildPostFix where it can: "&lt;&gt;m" gives ("m", ""), "m" gives ("m", ""),
    /// "&lt;&gt;" gives ("", ""), and "R=&lt;&gt;mm" is kept whole as the template with an empty
    /// suffix.
    /// </summary>
    private static (string suffix, string template) ParsePostFix(string? postFix)
    {
        var text = postFix ?? "";
        if (text.Length == 0) return ("", "");
        var at = text.IndexOf("<>", StringComparison.Ordinal);
        if (at < 0) return (text, "");                 // no placeholder: whole thing is the suffix
        // The split into a suffix happens only when the placeholder is at the start and appears
        // just once.
        if (at == 0 && text[2..].Contains("<>", StringComparison.Ordinal) == false)
            return (text[2..], "");                    // simple "<>suffix"
        return ("", text);                             // arbitrary template kept verbatim
    }

    private static DimLinearUnit FromLinearScaleFactor(double factor) =>
        Math.Abs(factor - 0.001) < 1e-9 ? DimLinearUnit.Meters
        : Math.Abs(factor - 0.1) < 1e-9 ? DimLinearUnit.Centimeters
        : DimLinearUnit.Millimeters;

    /// <summary>
    /// Builds a throwaway definition so the unit factor comes from the same UnitFactor() that
    /// export uses.
    /// </summary>
    private static double UnitFactorOf(DimLinearUnit unit) =>
        new DimStyleDefinition { LinearUnit = unit }.UnitFactor();

    // ---------- colors ----------

    private static ACadSharp.Color ToAcColor(int aci)
    {
        // 0 and 256 are the ByBlock and ByLayer codes. Any other value is clamped to 1..255, so -5
        // becomes 1 and 300 becomes 255.
        if (aci == 0) return ACadSharp.Color.ByBlock;
        if (aci == 256) return ACadSharp.Color.ByLayer;
        return new ACadSharp.Color((short)Math.Clamp(aci, 1, 255));
    }

    private static int FromAcColor(ACadSharp.Color color)
    {
        if (color.IsByBlock) return 0;
        if (color.IsByLayer) return 256;
        // A true colour is packed as 0xRRGGBB and reduced to an ACI index through
        // MauHienThi.AciGanNhat, so the exact RGB is not kept by this path.
        if (color.IsTrueColor) return MauHienThi.AciGanNhat(RgbCua(color));
        // An index outside 1..255 that is neither ByBlock nor ByLayer is returned as 0.
        return color.Index is >= 1 and <= 255 ? color.Index : 0;
    }

    /// <summary>
    /// Example: R=255, G=128, B=0 packs to 0xFF8000.
    /// </summary>
    private static int RgbCua(ACadSharp.Color color) => (color.R << 16) | (color.G << 8) | color.B;

    private static ACadSharp.Color ToAcColorThat(int aci, int? rgb)
    {
        // With no RGB value this falls back to the ACI converter. Otherwise the packed value is
        // unpacked into a true colour and aci is ignored.
        if (rgb is not int du) return ToAcColor(aci);
        return new ACadSharp.Color(
            (byte)((du >> 16) & 0xFF), (byte)((du >> 8) & 0xFF), (byte)(du & 0xFF));
    }

    // ---------- lineweights (dimvar units = 1/100 mm) ----------

    private static ACadSharp.LineWeightType ToAcLineweight(int dimLw)
    {
        // -3, -2 and -1 are the ByLayer, ByBlock and Default codes. Any other value is snapped to
        // the nearest entry in AcLineweightSteps before the enum cast.
        if (dimLw == -3) return ACadSharp.LineWeightType.ByLayer;
        if (dimLw == -2) return ACadSharp.LineWeightType.ByBlock;
        if (dimLw == -1) return ACadSharp.LineWeightType.Default;
        return (ACadSharp.LineWeightType)(short)BacBeDayGanNhat(dimLw);
    }

    private static int FromAcLineweight(ACadSharp.LineWeightType lw) => lw switch
    {
        ACadSharp.LineWeightType.ByDIPs => -2,
        // Default/Standard nghĩa là ByLayer: không thể giữ lại như một giá trị xám (xác minh cùng AutoCAD).
        ACadSharp.LineWeightType.Default => -1,
        ACadSharp.LineWeightType.ByBlock => -2,
        ACadSharp.LineWeightType.ByLayer => -3,
        _ => (int)lw,
    };

    /// <summary>Level nét AutoCAD gần nhất với giá trị tính bằng 1/100 mm.</summary>
    private static int BacBeDayGanNhat(int hundredthsMm)
    {
        int tot = 0, soDu = int.MaxValue;
        foreach (var muc in AcLineweightSteps)
        {
            var du = Math.Abs(muc - hundredthsMm);
            if (du < soDu) { soDu = du; tot = muc; }
        }
        // With no steps, the result stays 0.
        return tot;
    }

    /// <summary>Lineweight AutoCAD (1/100 mm) gần nhất với bề dày tính bằng mm; mm ≤ 0 trả về khiChuaDat.</summary>
    private static ACadSharp.LineWeightType ToAcLineweightMm(double mm, ACadSharp.LineWeightType khiChuaDat) =>
        mm > 0
            ? (ACadSharp.LineWeightType)(short)BacBeDayGanNhat(
                (int)Math.Round(mm * 100.0, MidpointRounding.AwayFromZero))
            : khiChuaDat;

    private static double FromAcLineweightMm(ACadSharp.LineWeightType lw) =>
        (int)lw <= 0 ? 0 : (int)lw / 100.0;
}

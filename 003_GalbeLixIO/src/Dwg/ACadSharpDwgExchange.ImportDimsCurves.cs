using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Tables.Collections;
using GalbeLix.Aec;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

using CadDoc = ACadSharp.CadDocument;

namespace GalbeLix.IO.Dwg;

/// <summary>
/// <see cref="IDwgExporter"/> + <see cref="IDwgImporter"/> triển khai bằng <c>ACadSharp</c>.
/// </summary>
public sealed partial class ACadSharpDwgExchange
{
    /// <summary>
    /// Returns the text style named after tenGoc plus " (Unicode)" when the document already has
    /// it, so repeated calls for the same source style share one entry instead of adding
    /// duplicates. Otherwise it creates that style with PhongMacDinhRaTep as its font file and
    /// registers it in cad.TextStyles.
    /// </summary>
    private static ACadSharp.Tables.TextStyle KieuUnicodeDiKem(CadDoc cad, ACadSharp.Tables.TextStyle goc, string tenGoc)
    {
        string tenKieu = tenGoc + " (Unicode)";
        if (cad.TextStyles.Contains(tenKieu))
            return cad.TextStyles[tenKieu];

        // Only height, width and oblique angle are copied from goc; any other setting keeps the
        // new style's default, and a null goc leaves all three at their defaults.
        var kieu = new ACadSharp.Tables.TextStyle(tenKieu) { Filename = PhongMacDinhRaTep };
        if (goc != null)
        {
            kieu.Height = goc.Height;
            kieu.Width = goc.Width;
            kieu.ObliqueAngle = goc.ObliqueAngle;
        }
        cad.TextStyles.Add(kieu);
        return kieu;
    }

    /// <summary>
    /// Flattens MText formatting into plain text in a single left-to-right pass, where i may jump
    /// ahead past a whole code. For example "\fArial|b0;A\PB" gives "A" newline "B", because the
    /// font code is skipped up to its ';'.
    /// </summary>
    private static string StripMTextCodes(string raw)
    {
        // Null and empty input both give "" rather than null, so callers can use the result
        // directly as text.
        if (string.IsNullOrEmpty(raw))
            return "";

        var sb = new StringBuilder(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            // Unescaped braces only group formatting, so they are dropped; escaped braces never
            // reach this check because they begin with a backslash.
            if (c is '{' or '}')
                continue;

            // A backslash that is the last character has no code after it, so it is kept
            // literally.
            if (c != '\\' || i + 1 >= raw.Length)
            {
                sb.Append(c);
                continue;
            }

            char next = raw[i + 1];
            char code = char.ToUpperInvariant(next);
            // \N and \P, matched in either case, both become a line break.
            if (code is 'N' or 'P')
            {
                sb.Append('\n');
                i++;
            }
            else if (next == '~')
            {
                sb.Append(' ');
                i++;
            }
            else if (next is '\\' or '{' or '}')
            {
                sb.Append(next);
                i++;
            }
            else if (code is 'K' or 'L' or 'O')
            {
                i++;
            }
            else
            {
                // Any other code is assumed to run up to the next ';'. If no ';' follows, end is
                // -1, so i becomes i + 1 and the loop increment then skips only the backslash and
                // the code letter, keeping the rest.
                int end = raw.IndexOf(';', i + 2);
                i = end > i ? end : i + 1;
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Returns null, rather than "", when the dimension has no user text, so an empty override
    /// stays distinguishable from a real one. Non-blank text is decoded and then passed on with the
    /// dimension style's text style, which may itself be null.
    /// </summary>
    private static string ReadChuGoDe(ACadSharp.Entities.Dimension dim)
    {
        if (string.IsNullOrWhiteSpace(dim.Text))
            return null;
        return DichMTextMaCu(GalbeLix.Core.Text.MaUnicodeChu.GiaiMText(dim.Text), dim.Style?.Style);
    }

    /// <summary>
    /// A missing, blank or "Standard" style name (compared ignoring case) maps to "", so the
    /// default style and no style look the same after import.
    /// </summary>
    private static string ReadDimStyleName(ACadSharp.Entities.Dimension dim)
    {
        string name = dim.Style?.Name;
        if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, "Standard", StringComparison.OrdinalIgnoreCase))
            return name;
        return "";
    }

    /// <summary>
    /// Builds a linear dimension and trusts the stored measurement over the point spacing when they
    /// disagree noticeably. For example, start (0,0), end (100,0) and measurement 50 differ by 50,
    /// which is more than max(1, 0.5), so end becomes (50,0). The original end is kept as the
    /// extension origin.
    /// </summary>
    private static CadDimension MapAlignedDimension(ACadSharp.Entities.DimensionAligned dim, Guid layerId, Guid levelId, bool aligned, double? rotationRad = null)
    {
        var start = new Vec2(dim.FirstPoint.X, dim.FirstPoint.Y);
        var end = new Vec2(dim.SecondPoint.X, dim.SecondPoint.Y);
        Vec2 extOrigin = end;
        double measurement = dim.Measurement;
        double distance = Vec2.Distance(start, end);

        // The tolerance is the larger of 1 unit and 1% of the measurement, so small rounding
        // differences leave the points unchanged. A measurement of zero or below also skips the
        // adjustment.
        if (measurement > 1e-9 && Math.Abs(distance - measurement) > Math.Max(1d, 0.01 * measurement))
        {
            // A rotated dimension measures along its rotation angle, not along start to end. With
            // rot = π/2, start (0,0), end (30,40) and measurement 40, the new end is (0,40).
            Vec2 dir = rotationRad is double rot
                ? new Vec2(Math.Cos(rot), Math.Sin(rot))
                : (end - start).Normalized();
            // Coincident points with no rotation give a near-zero direction, so +X is used to keep
            // end finite.
            dir = dir.Length < 1e-9 ? new Vec2(1d, 0d) : dir.Normalized();
            // The sign keeps the moved end on the same side of start as the original end.
            double sign = Vec2.Dot(end - start, dir) >= 0d ? 1d : -1d;
            end = start + dir * (measurement * sign);
        }

        // Aligned dimensions never get a separate extension origin. For rotated ones it is set
        // only when end actually moved by more than 1e-6, and the negated comparison also yields
        // null for a NaN distance.
        Vec2? extOriginEnd = aligned || !(Vec2.Distance(end, extOrigin) > 1e-6) ? null : extOrigin;
        Vec2? textPosition = dim.IsTextUserDefinedLocation
            ? new Vec2(dim.TextMiddlePoint.X, dim.TextMiddlePoint.Y)
            : null;

        return new CadDimension
        {
            Start = start,
            End = end,
            ExtOriginEnd = extOriginEnd,
            DimLinePoint = new Vec2(dim.DefinitionPoint.X, dim.DefinitionPoint.Y),
            Aligned = aligned,
            TextPosition = textPosition,
            StyleName = ReadDimStyleName(dim),
            TextOverride = ReadChuGoDe(dim),
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// Radius and diameter dimensions both take DefinitionPoint as Start and AngleVertex as End.
    /// The isDiameter flag, not the runtime type, sets IsDiameter and IsRadius, and any other
    /// dimension type collapses to a single point.
    /// </summary>
    private static CadDimension MapRadialDimension(ACadSharp.Entities.Dimension dim, Guid layerId, Guid levelId, bool isDiameter)
    {
        Vec2 start, end;
        switch (dim)
        {
            case ACadSharp.Entities.DimensionDiameter diameter:
                start = new Vec2(diameter.DefinitionPoint.X, diameter.DefinitionPoint.Y);
                end = new Vec2(diameter.AngleVertex.X, diameter.AngleVertex.Y);
                break;
            case ACadSharp.Entities.DimensionRadius radius:
                end = new Vec2(radius.AngleVertex.X, radius.AngleVertex.Y);
                start = new Vec2(radius.DefinitionPoint.X, radius.DefinitionPoint.Y);
                break;
            default:
                start = new Vec2(dim.DefinitionPoint.X, dim.DefinitionPoint.Y);
                end = start;
                break;
        }

        return new CadDimension
        {
            Start = start,
            End = end,
            DimLinePoint = new Vec2(dim.TextMiddlePoint.X, dim.TextMiddlePoint.Y),
            IsDiameter = isDiameter,
            IsRadius = !isDiameter,
            StyleName = ReadDimStyleName(dim),
            TextOverride = ReadChuGoDe(dim),
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// An ordinate dimension has one measured point, so Start and End are the same feature
    /// location. The leader endpoint serves as the dimension line point, and IsOrdinateTypeX
    /// chooses the axis.
    /// </summary>
    private static CadDimension MapOrdinateDimension(ACadSharp.Entities.DimensionOrdinate dim, Guid layerId, Guid levelId)
    {
        return new CadDimension
        {
            Start = new Vec2(dim.FeatureLocation.X, dim.FeatureLocation.Y),
            End = new Vec2(dim.FeatureLocation.X, dim.FeatureLocation.Y),
            DimLinePoint = new Vec2(dim.LeaderEndpoint.X, dim.LeaderEndpoint.Y),
            IsOrdinate = true,
            IsOrdinateX = dim.IsOrdinateTypeX,
            StyleName = ReadDimStyleName(dim),
            TextOverride = ReadChuGoDe(dim),
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// Finds the true vertex as the intersection of the line first→second with the line
    /// vertex→definition. It then points each arm toward the quadrant holding the arc point. For
    /// lines along the axes through (0,0) and an arc point at (-3,4), the arms end at (-10,0) and
    /// (0,10).
    /// </summary>
    private static CadDimension MapAngularDimension(ACadSharp.Entities.DimensionAngular2Line dim, Guid layerId, Guid levelId)
    {
        var first = new Vec2(dim.FirstPoint.X, dim.FirstPoint.Y);
        var second = new Vec2(dim.SecondPoint.X, dim.SecondPoint.Y);
        var vertex = new Vec2(dim.AngleVertex.X, dim.AngleVertex.Y);
        var definition = new Vec2(dim.DefinitionPoint.X, dim.DefinitionPoint.Y);
        var arcPoint = new Vec2(dim.DimensionArc.X, dim.DimensionArc.Y);

        Vec2 center = vertex;
        Vec2 armStart = first;
        Vec2 armEnd = second;

        Vec2 line1 = second - first;
        Vec2 line2 = definition - vertex;
        double cross = Vec2.Cross(line1, line2);
        // Parallel or zero-length lines have no intersection. The relative cross-product test
        // catches them, and the raw vertex and points are kept instead.
        if (line1.Length > 1e-9 && line2.Length > 1e-9 && Math.Abs(cross) > 1e-9 * line1.Length * line2.Length)
        {
            // This is the standard two-line intersection: the parameter along line1 is
            // cross(vertex - first, line2) / cross(line1, line2).
            center = first + line1 * (Vec2.Cross(vertex - first, line2) / cross);
            Vec2 dir1 = line1.Normalized();
            Vec2 dir2 = line2.Normalized();
            Vec2 toArc = arcPoint - center;
            // Solves arcPoint - center = along1·dir1 + along2·dir2 by Cramer's rule. A negative
            // coefficient means the arc lies on the opposite ray, so that direction is flipped.
            double denom = Vec2.Cross(dir1, dir2);
            double along1 = Vec2.Cross(toArc, dir2) / denom;
            double along2 = Vec2.Cross(dir1, toArc) / denom;
            if (along1 < 0d)
                dir1 *= -1d;
            if (along2 < 0d)
                dir2 *= -1d;

            // Each arm is as long as the farther of its line's two points from the center, with a
            // length of 1 used when both lie on it.
            double len1 = Math.Max(Vec2.Distance(center, first), Vec2.Distance(center, second));
            double len2 = Math.Max(Vec2.Distance(center, vertex), Vec2.Distance(center, definition));
            armStart = center + dir1 * (len1 > 1e-9 ? len1 : 1d);
            armEnd = center + dir2 * (len2 > 1e-9 ? len2 : 1d);
        }

        return new CadDimension
        {
            Start = center,
            End = armStart,
            DimLinePoint = armEnd,
            TextPoint = arcPoint,
            IsAngular = true,
            StyleName = ReadDimStyleName(dim),
            TextOverride = ReadChuGoDe(dim),
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// A three-point angular dimension already has an explicit vertex, so the points map directly.
    /// The definition point is used as the arc point, and together with the three others it decides
    /// IsReflex.
    /// </summary>
    private static CadDimension MapAngular3PtDimension(ACadSharp.Entities.DimensionAngular3Pt dim, Guid layerId, Guid levelId)
    {
        var vertex = new Vec2(dim.AngleVertex.X, dim.AngleVertex.Y);
        var first = new Vec2(dim.FirstPoint.X, dim.FirstPoint.Y);
        var second = new Vec2(dim.SecondPoint.X, dim.SecondPoint.Y);
        var arcPoint = new Vec2(dim.DefinitionPoint.X, dim.DefinitionPoint.Y);

        return new CadDimension
        {
            Start = vertex,
            End = first,
            DimLinePoint = second,
            TextPoint = arcPoint,
            IsAngular = true,
            IsReflex = CadDimension.NamPhiaBu(vertex, first, second, arcPoint),
            StyleName = ReadDimStyleName(dim),
            TextOverride = ReadChuGoDe(dim),
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// Returns null when the boundary has fewer than three points, so callers must skip such
    /// hatches. The island style comes from the hatch when kieuDaoDocDuoc is set. Otherwise it is
    /// looked up by handle in _kieuDaoDxfLucNhap, and it is left unset when neither gives a value.
    /// </summary>
    private static CadHatch MapHatch(ACadSharp.Entities.Hatch hatch, Guid layerId, Guid levelId, bool kieuDaoDocDuoc)
    {
        int? kieuDao;
        if (kieuDaoDocDuoc)
            kieuDao = (int)hatch.Style;
        else if (_kieuDaoDxfLucNhap != null && _kieuDaoDxfLucNhap.TryGetValue(hatch.Handle, out int kieuDxf))
            kieuDao = kieuDxf;
        else
            kieuDao = null;

        List<Vec2> boundary = ExtractHatchBoundary(hatch, kieuDao);
        if (boundary.Count < 3)
            return null;

        // Gradient takes precedence over solid, and a missing pattern name falls back to "SOLID".
        string patternName = hatch.IsSolid ? "SOLID" : hatch.Pattern?.Name;
        bool isGradient = hatch.GradientColor != null && hatch.GradientColor.Enabled;

        var result = new CadHatch
        {
            Boundary = boundary,
            Pattern = isGradient ? "GRADIENT" : patternName ?? "SOLID",
            PatternScale = hatch.PatternScale > 0d ? hatch.PatternScale : 1d,
            PatternAngleDeg = hatch.PatternAngle * 180d / Math.PI,
            PatternDouble = hatch.IsDouble,
            IsGradient = isGradient,
            LayerId = layerId,
            LevelId = levelId,
        };

        if (isGradient)
            DocChuyenSacTuTep(hatch.GradientColor, result);

        // Pattern line data is embedded only for real line patterns, using the already normalised
        // scale and angle in degrees.
        if (!hatch.IsSolid && !isGradient && hatch.Pattern != null)
            result.EmbeddedPattern = MauNhungTuTep(hatch.Pattern, result.PatternScale, result.PatternAngleDeg, (int)hatch.PatternType);

        // When _mauLaLucNhap is present, it counts how often each unrecognised pattern name occurs
        // during the import.
        if (result.IsUnknownPattern && _mauLaLucNhap is { } mauLa)
            mauLa[result.Pattern] = mauLa.TryGetValue(result.Pattern, out int soLan) ? soLan + 1 : 1;

        // Only island styles 0 to 2 are accepted, and any other value leaves IslandStyle at its
        // default.
        if (kieuDao is int island && island >= 0 && island <= 2)
            result.IslandStyle = island;

        // Seeds are scanned from last to first, and the first one inside the boundary is used. If
        // none is inside, HasSeedPoint stays false.
        for (int i = hatch.SeedPoints.Count - 1; i >= 0; i--)
        {
            var seed = new Vec2(hatch.SeedPoints[i].X, hatch.SeedPoints[i].Y);
            if (result.ContainsPoint(seed))
            {
                result.SeedPoint = seed;
                result.HasSeedPoint = true;
                break;
            }
        }

        if (DocMauNenVungTo(hatch) is int mauNen)
            result.BackgroundColorIndex = mauNen;

        result.IsAnnotative = DocChuGiaiVungTo(hatch);
        if (result.IsAnnotative)
            DocTiLeChuGiaiVungTo(hatch, result);

        return result;
    }

    /// <summary>
    /// Converts each pattern line's angle from radians to degrees and copies its base point, offset
    /// and dashes. It returns null when no line is drawable, so callers fall back to the named
    /// pattern.
    /// </summary>
    private static HatchEmbeddedPattern MauNhungTuTep(ACadSharp.Entities.HatchPattern mau, double tiLe, double gocDo, int kieuMau)
    {
        var mauNhung = new HatchEmbeddedPattern
        {
            Name = mau.Name ?? "",
            RefScale = tiLe,
            RefAngleDeg = gocDo,
            FileKind = kieuMau,
        };

        foreach (ACadSharp.Entities.HatchPattern.Line line in mau.Lines)
        {
            mauNhung.Lines.Add(new HatchEmbeddedLine
            {
                AngleDeg = line.Angle * 180d / Math.PI,
                BaseX = line.BasePoint.X,
                BaseY = line.BasePoint.Y,
                OffsetX = line.Offset.X,
                OffsetY = line.Offset.Y,
                Dashes = [.. line.DashLengths],
            });
        }

        return mauNhung.HasDrawableLine ? mauNhung : null;
    }

    private static CadLeader MapLeader(ACadSharp.Entities.Leader leader, Guid layerId, Guid levelId)
    {
        List<Vec2> vertices = leader.Vertices.Select(v => new Vec2(v.X, v.Y)).ToList();
        string text = "";
        double textHeight = leader.TextHeight > 0d ? leader.TextHeight : CaoChuKetCau;

        // MText is decoded and then rendered to plain text by a temporary MText. StripMTextCodes
        // is used only when that result is blank. A positive annotation height overrides the
        // leader's height or CaoChuKetCau.
        if (leader.AssociatedAnnotation is ACadSharp.Entities.MText mtext)
        {
            string decoded = GalbeLix.Core.Text.MaUnicodeChu.GiaiMText(mtext.Value);
            string plain = new ACadSharp.Entities.MText { Value = decoded }.PlainText;
            text = !string.IsNullOrWhiteSpace(plain) ? plain : StripMTextCodes(decoded);
            if (mtext.Height > 0d)
                textHeight = mtext.Height;
        }
        else if (leader.AssociatedAnnotation is ACadSharp.Entities.TextEntity textEntity)
        {
            text = GalbeLix.Core.Text.MaUnicodeChu.GiaiChu(textEntity.Value);
            if (textEntity.Height > 0d)
                textHeight = textEntity.Height;
        }

        (DimArrowheadKind arrowKind, double arrowSize) = DocDauMutDuongDan(leader);

        return new CadLeader
        {
            Vertices = vertices,
            Text = text,
            TextHeight = textHeight,
            ArrowKind = arrowKind,
            ArrowSizeMm = arrowSize,
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// The major axis end point is stored relative to the center. A zero vector with a positive
    /// MajorAxis length is read as an axis along +X. A non-positive ratio counts as a circle, so an
    /// axis end of (4,0) with ratio 0.5 gives a minor radius of 2.
    /// </summary>
    internal static CadEllipse MapEllipse(ACadSharp.Entities.Ellipse ellipse, Guid layerId, Guid levelId)
    {
        var center = new Vec2(ellipse.Center.X, ellipse.Center.Y);
        var majorAxis = new Vec2(ellipse.MajorAxisEndPoint.X, ellipse.MajorAxisEndPoint.Y);
        double majorLength = majorAxis.Length;
        if (majorLength < 1e-9 && ellipse.MajorAxis > 1e-9)
        {
            majorAxis = new Vec2(ellipse.MajorAxis, 0d);
            majorLength = majorAxis.Length;
        }

        double ratio = ellipse.RadiusRatio > 0d ? ellipse.RadiusRatio : 1d;
        double minorRadius = majorLength > 1e-9 ? majorLength * ratio : ellipse.MinorAxis;
        (double startParam, double endParam) = DocThamSo(ellipse);

        return new CadEllipse
        {
            Center = center,
            MajorAxisEnd = center + majorAxis,
            MinorRadius = minorRadius,
            StartParam = startParam,
            EndParam = endParam,
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// Wraps any parameter into [0, 2π). For example, -π/2 becomes 3π/2, because the C# remainder
    /// keeps the sign of t.
    /// </summary>
    private static double ChuanHoaThamSo(double t)
    {
        t %= 2 * Math.PI;
        return t < 0d ? t + 2 * Math.PI : t;
    }

    public static (double Start, double End) DocThamSo(ACadSharp.Entities.Ellipse ellipse)
    {
        double start = ellipse.StartParameter;
        double end = ellipse.EndParameter;
        // Non-finite parameters, or parameters larger than two full turns, are replaced by a full
        // ellipse.
        if (!double.IsFinite(start) || !double.IsFinite(end) || Math.Abs(start) > 4 * Math.PI || Math.Abs(end) > 4 * Math.PI)
            return (0d, 2 * Math.PI);

        // A negative normal mirrors the sweep, so both ends are reflected and swapped. For
        // example, (0, π/2) becomes (3π/2, 2π), which keeps start before end.
        if (ellipse.Normal.Z < 0d)
            return (2 * Math.PI - end, 2 * Math.PI - start);

        return (start, end);
    }

    /// <summary>
    /// Two or more control points give a control-point spline, and otherwise the fit points with
    /// their tangents, tolerance and knot spacing are used. Weights are kept only when there is one
    /// per point and at least one differs from 1, and a degree of zero or below falls back to 3.
    /// </summary>
    private static CadSpline MapSpline(ACadSharp.Entities.Spline spline, Guid layerId, Guid levelId)
    {
        if (spline.ControlPoints.Count >= 2)
        {
            bool coTrongSo = spline.Weights.Count == spline.ControlPoints.Count
                && spline.Weights.Any(w => Math.Abs(w - 1d) > 1e-12);

            return new CadSpline
            {
                Kieu = KieuSpline.DiemDieuKhien,
                ControlPoints = spline.ControlPoints.Select(p => new Vec2(p.X, p.Y)).ToList(),
                Degree = spline.Degree > 0 ? spline.Degree : 3,
                Knots = [.. spline.Knots],
                Weights = coTrongSo ? [.. spline.Weights] : new List<double>(),
                IsClosed = spline.IsClosed,
                LayerId = layerId,
                LevelId = levelId,
            };
        }

        return new CadSpline
        {
            ControlPoints = spline.FitPoints.Select(p => new Vec2(p.X, p.Y)).ToList(),
            IsClosed = spline.IsClosed,
            TiepTuyenDau = HuongHopLe(spline.StartTangent),
            TiepTuyenCuoi = HuongHopLe(spline.EndTangent),
            SaiSoKhop = SaiSoKhopKhaiThat(spline.FitTolerance),
            KieuNut = KieuNutTuTep(spline.KnotParametrization),
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// Any parametrization other than square root or uniform is treated as chord length.
    /// </summary>
    private static NutSpline KieuNutTuTep(ACadSharp.Entities.KnotParametrization k) => k switch
    {
        ACadSharp.Entities.KnotParametrization.SquareRoot => NutSpline.CanDayCung,
        ACadSharp.Entities.KnotParametrization.Uniform => NutSpline.DeuNhau,
        _ => NutSpline.DayCung,
    };

    /// <summary>
    /// Returns 0 when the tolerance is non-finite or not above SaiSoKhopMacDinhDxf, so a value
    /// equal to that default is also treated as not set.
    /// </summary>
    private static double SaiSoKhopKhaiThat(double tuTep)
    {
        if (!double.IsFinite(tuTep) || !(tuTep > SaiSoKhopMacDinhDxf))
            return 0d;
        return tuTep;
    }

    /// <summary>
    /// Uses only X and Y. It returns null for non-finite components or a near-zero length, so the
    /// spline has no tangent constraint at that end.
    /// </summary>
    private static Vec2? HuongHopLe(CSMath.XYZ v)
    {
        if (!double.IsFinite(v.X) || !double.IsFinite(v.Y))
            return null;
        var huong = new Vec2(v.X, v.Y);
        return huong.Length > 1e-12 ? huong : null;
    }
}

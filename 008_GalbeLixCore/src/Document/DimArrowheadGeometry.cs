using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Chia mũi tên kích thước thành các đoạn 2D thuần lõi, cao độ 0 (bản vẽ của phần mềm này là phẳng).
/// Hình học dùng chung cho mọi backend, nên mũi tên hiện giống hệt ở mọi backend.
/// </summary>
public static class DimArrowheadGeometry
{
    /// <summary>Số đoạn để xấp xỉ vòng (chấm/vòng dẹt). 16 là đủ trơn ở bất kỳ mức thu phóng nào mà vẫn rẻ.</summary>
    public const int DotSegments = 16;
    // Bán kính chấm nhỏ, tính theo tỉ lệ của cỡ mũi tên.
    private const double BanKinhChamNho = 0.25;

    /// <summary>
    /// Các đoạn thẳng cho một mũi tên ĐƠN (một đầu).
    /// </summary>
    /// <param name="kind">Kiểu mũi tên.</param>
    /// <param name="tip">Đỉnh của mũi tên, tại điểm đo.</param>
    /// <param name="outwardDir">Đơn vị, chỉ theo hướng từ đỉnh ra phía ngoài của đoạn dòng kích thước.</param>
    /// <param name="sizeMm">Cỡ (mm) đã nhân tỉ lệ chú thích, ví dụ từ <see cref="DimStyleDefinition.ScaledArrowSizeMm"/>.
    /// Cỡ không dương thì không vẽ gì.</param>
    /// <param name="tickAngleDeg">Độ bẻ của kiểu chéo. Mặc định 45.</param>
    public static IReadOnlyList<(Vec2 From, Vec2 To)> Build(DimArrowheadKind kind,
        Vec2 tip, Vec2 outwardDir, double sizeMm, double tickAngleDeg = 45)
    {
        // NaN passes the "<= 0" test, so it is rejected explicitly along with infinities.
        if (kind == DimArrowheadKind.None || sizeMm <= 0
            || double.IsNaN(sizeMm) || double.IsInfinity(sizeMm))
            return Array.Empty<(Vec2, Vec2)>();

        // A zero-length direction falls back to +X so the arrowhead still has an orientation.
        var dir = outwardDir.Length > 1e-9 ? outwardDir.Normalized() : new Vec2(1, 0);
        var fancy = HinhKieuMoRong(kind, tip, dir, sizeMm, tickAngleDeg);
        if (fancy is not null)
            return TraiThanhDoan(fancy);

        switch (kind)
        {
            case DimArrowheadKind.ArchitecturalTick:
            {
                // Một đường ngắn (dùng cỡ TICK), đặt lệch (mặc định 45°).
                var a = tickAngleDeg * Math.PI / 180.0;
                var axis = dir.Rotate(a);
                // The tick is centred on the tip. Size 100 gives 50 on each side, turned
                // tickAngleDeg from the line.
                var half = sizeMm * 0.5;
                return [(tip - axis * half, tip + axis * half)];
            }
            case DimArrowheadKind.Dot:
            {
                // Vòng bao đỉnh (x = x đỉnh + r cos θ, y = y đỉnh + r sin θ, r = sizeMm/2), nối
                // bằng các đoạn ngắn để đi qua cùng đường vẽ đoạn thẳng như mọi thứ khác.
                var r = sizeMm * 0.5;
                var pts = new Vec2[DotSegments];
                for (int i = 0; i < DotSegments; i++)
                {
                    double theta = 2.0 * Math.PI * i / DotSegments;
                    pts[i] = new Vec2(tip.X + r * Math.Cos(theta), tip.Y + r * Math.Sin(theta));
                }
                var segs = new (Vec2 From, Vec2 To)[DotSegments];
                for (int i = 0; i < DotSegments; i++)
                    segs[i] = (pts[i], pts[(i + 1) % DotSegments]);
                return segs;
            }
            default: // tam giác
            {
                // Tam giác — đỉnh tại tip, đáy cách tip một đoạn 'size' theo -dir.
                var perp = new Vec2(-dir.Y, dir.X);
                // Only the two sides are emitted, with no base. Example: at size 100 the base
                // centre is 100 back from the tip and the corners are 35 to either side, 70 wide
                // in all.
                var baseCentre = tip - dir * sizeMm;
                var left = baseCentre + perp * (sizeMm * 0.35);
                var right = baseCentre - perp * (sizeMm * 0.35);
                return
                [
                    (tip, left),
                    (tip, right),
                ];
            }
        }
    }

    /// <summary>Dựng mũi tên theo kiểu dáng: cỡ tick cho <see cref="DimArrowheadKind.ArchitecturalTick"/>,
    /// còn lại cỡ mũi tên, cả hai đã nhân tỉ lệ tổng.</summary>
    /// <param name="style">Kiểu dáng; nguồn của chính <see cref="DimStyleDefinition.ArrowheadKind"/>,
    /// cỡ và bộ bẻ của tick.</param>
    /// <param name="tip">Đỉnh mũi tên, điểm đặt mũi tên, giống <see cref="Build(DimArrowheadKind, Vec2, Vec2, double, double)"/>.</param>
    /// <param name="outwardDir">Đơn vị chỉ hướng đi ra ngoài từ đuôi.</param>
    public static IReadOnlyList<(Vec2 From, Vec2 To)> Build(DimStyleDefinition style,
        Vec2 tip, Vec2 outwardDir)
        => Build(style.ArrowheadKind, tip, outwardDir,
            style.ArrowheadKind == DimArrowheadKind.ArchitecturalTick
                ? style.ScaledTickSizeMm()
                : style.ScaledArrowSizeMm(),
            style.TickAngleDeg);

    /// <summary>Kiểu mũi tên của kiểu dáng theo tên. Đọc
    /// qua <see cref="DimStyleLibrary.Resolve"/> để không bao giờ trả null.</summary>
    public static DimArrowheadKind KindOf(DimStyleLibrary dimStyles, string styleName)
        => DimStyleLibrary.Resolve(dimStyles, styleName).ArrowheadKind;

    /// <summary>
    /// Nhóm các đoạn của một mũi tên thành các hình (đa giác kín, có thể tô, hoặc đường rời)
    /// để backend có thể tô các mũi tên đặc.
    /// </summary>
    public static IReadOnlyList<DimArrowheadShape> Shapes(
        IReadOnlyList<(Vec2 From, Vec2 To)> segments, DimArrowheadKind kind)
    {
        if (segments.Count == 0)
            return Array.Empty<DimArrowheadShape>();

        if (LaKieuMoRong(kind))
            return GroupOpen(segments, IsFilled(kind));

        var shapes = new List<DimArrowheadShape>(2);
        switch (kind)
        {
            // This relies on Build emitting (tip, left) then (tip, right), so each pair gives tip,
            // left, right. An odd leftover segment becomes an open line.
            case DimArrowheadKind.ClosedFilled: // tam giác đặc, đỉnh, trái, phải
            {
                int i = 0;
                for (; i + 1 < segments.Count; i += 2)
                    shapes.Add(new DimArrowheadShape(
                        [segments[i].From, segments[i].To, segments[i + 1].To],
                        Closed: true, Filled: true));
                for (; i < segments.Count; i++)
                    shapes.Add(OneSegment(segments[i]));
                return shapes;
            }

            // Rings are rebuilt from runs of DotSegments segments, taking each From point in the
            // order Build emits them. A shorter remainder is drawn as loose lines.
            case DimArrowheadKind.Dot: // mỗi DotSegments đoạn thành một vòng đặc
            {
                int i = 0;
                for (; i + DotSegments <= segments.Count; i += DotSegments)
                {
                    var ring = new Vec2[DotSegments];
                    for (int k = 0; k < DotSegments; k++) ring[k] = segments[i + k].From;
                    shapes.Add(new DimArrowheadShape(ring, Closed: true, Filled: true));
                }
                for (; i < segments.Count; i++)
                    shapes.Add(OneSegment(segments[i]));
                return shapes;
            }

            default: // tick và các kiểu khác: mỗi đoạn là một đường rời
                foreach (var seg in segments)
                    shapes.Add(OneSegment(seg));
                return shapes;
        }
    }

    /// <summary>True cho các kiểu mũi tên mở rộng (nằm sau <see cref="DimArrowheadKind.Dot"/>),
    /// được dựng thành các hình riêng thay vì tam giác / tick / chấm cơ bản.</summary>
    public static bool LaKieuMoRong(DimArrowheadKind kind)
        => kind > DimArrowheadKind.Dot;

    /// <summary>
    /// Fill for extended kinds is decided here, not by the Filled flags set in HinhKieuMoRong,
    /// because those flags are lost when Build flattens to segments. Both places must agree on
    /// which kinds are filled.
    /// </summary>
    private static bool IsFilled(DimArrowheadKind kind) => kind is
        DimArrowheadKind.DotSmall or DimArrowheadKind.BoxFilled
        or DimArrowheadKind.DatumTriangleFilled;

    /// <summary>Khoảng lùi của dòng kích thước tính từ đỉnh, để đường không xuyên qua mũi tên rỗng.</summary>
    public static double DoLuiDuongDan(DimArrowheadKind kind, double sizeMm)
    {
        if (sizeMm <= 0 || double.IsNaN(sizeMm) || double.IsInfinity(sizeMm))
            return 0;
        // Example at size 100: ClosedBlank pulls the line back 100, DotBlank 50 and DotSmallBlank
        // 25. Every other kind returns 0.
        return kind switch
        {
            // Tam giác rỗng: lùi cả chiều sâu mũi tên.
            DimArrowheadKind.ClosedBlank
            or DimArrowheadKind.DatumTriangle => sizeMm,

            // Vòng và hộp rỗng: lùi nửa cỡ.
            DimArrowheadKind.DotBlank
            or DimArrowheadKind.BoxBlank => sizeMm * 0.5,

            // Chấm nhỏ rỗng: lùi bằng bán kính chấm nhỏ.
            DimArrowheadKind.DotSmallBlank => sizeMm * BanKinhChamNho,

            // Vòng ngoài của kiểu gốc 2: nửa cỡ.
            DimArrowheadKind.OriginIndicator2 => sizeMm * 0.5,

            // Các kiểu còn lại không lùi.
            _ => 0.0,
        };
    }

    private static List<DimArrowheadShape>? HinhKieuMoRong(DimArrowheadKind kind,
        Vec2 tip, Vec2 dir, double s, double tickAngleDeg)
    {
        static Vec2[] Vong(Vec2 tam, double r)
        {
            var ring = new Vec2[DotSegments];
            for (int k = 0; k < DotSegments; k++)
            {
                double theta = 2.0 * Math.PI * k / DotSegments;
                ring[k] = new Vec2(tam.X + r * Math.Cos(theta), tam.Y + r * Math.Sin(theta));
            }
            return ring;
        }

        // Basic kinds return null so Build falls through to its own switch. An extended kind with
        // no case below gets an empty list, so nothing is drawn.
        if (!LaKieuMoRong(kind)) return null;
        var perp = new Vec2(-dir.Y, dir.X);
        // u runs along dir, so negative u points back along the dimension line. v runs along perp,
        // 90° counter-clockwise from dir.
        Vec2 P(double u, double v) => tip + dir * u + perp * v;

        var sh = new List<DimArrowheadShape>(2);
        switch (kind)
        {
            case DimArrowheadKind.ClosedBlank:
            case DimArrowheadKind.Closed: // tam giác kín, không tô, sâu s
                sh.Add(new DimArrowheadShape(
                    [tip, P(-s, 0.35 * s), P(-s, -0.35 * s)], Closed: true, Filled: false));
                break;
            case DimArrowheadKind.Open: // hai cạnh của tam giác, không khép
                sh.Add(new DimArrowheadShape(
                    [P(-s, 0.35 * s), tip, P(-s, -0.35 * s)], Closed: false, Filled: false));
                break;
            case DimArrowheadKind.Open30:
            {
                // Nửa góc 30° ở đỉnh.
                double half = s * Math.Tan(30 * Math.PI / 180.0);
                // Example: size 100 puts the side ends 57.7 to either side of the line.
                sh.Add(new DimArrowheadShape(
                    [P(-s, half), tip, P(-s, -half)], Closed: false, Filled: false));
                break;
            }
            case DimArrowheadKind.RightAngle: // khuỷu 90° độc lập
                // Ends at (-s/2, ±s/2) put each side 45° off the line, making a 90° corner at the
                // tip.
                sh.Add(new DimArrowheadShape(
                    [P(-s * 0.5, s * 0.5), tip, P(-s * 0.5, -s * 0.5)],
                    Closed: false, Filled: false));
                break;
            case DimArrowheadKind.Oblique: // tick chéo, bẻ theo độ, tâm tại đỉnh
            {
                // This uses the arrow size, not the tick size, because the style overload picks
                // the tick size only for ArchitecturalTick.
                var f = tickAngleDeg * Math.PI / 180.0;
                var axis = dir.Rotate(f);
                sh.Add(new DimArrowheadShape(
                    [tip - axis * (s * 0.5), tip + axis * (s * 0.5)],
                    Closed: false, Filled: false));
                break;
            }
            case DimArrowheadKind.DotSmall:
                sh.Add(new DimArrowheadShape(Vong(tip, s * BanKinhChamNho), Closed: true, Filled: true));
                break;
            case DimArrowheadKind.OriginIndicator:
            case DimArrowheadKind.DotBlank:
                sh.Add(new DimArrowheadShape(Vong(tip, s * 0.5), Closed: true, Filled: false));
                break;
            case DimArrowheadKind.DotSmallBlank:
                sh.Add(new DimArrowheadShape(Vong(tip, s * BanKinhChamNho), Closed: true, Filled: false));
                break;
            case DimArrowheadKind.OriginIndicator2: // vòng + chấm tỉ lệ, trùng tâm
                sh.Add(new DimArrowheadShape(Vong(tip, s * 0.5), Closed: true, Filled: false));
                sh.Add(new DimArrowheadShape(Vong(tip, s * BanKinhChamNho), Closed: true, Filled: false));
                break;
            case DimArrowheadKind.BoxBlank:
            case DimArrowheadKind.BoxFilled:
            {
                var h = s * 0.5;
                // This is a square of side s centred on the tip, so it also reaches s/2 beyond the
                // measured point.
                sh.Add(new DimArrowheadShape([P(h, h), P(-h, h), P(-h, -h), P(h, -h)],
                    Closed: true, Filled: kind == DimArrowheadKind.BoxFilled));
                break;
            }
            case DimArrowheadKind.DatumTriangle:
            case DimArrowheadKind.DatumTriangleFilled:
            {
                // Cạnh đáy đi qua đỉnh đo, mũi nhọn lùi về sau một đoạn s.
                var half = s / Math.Sqrt(3);
                // With half = s/√3 the triangle is equilateral, with side 2s/√3 and height s. Size
                // 100 gives a base 115.5 wide on the tip line and the apex 100 back.
                sh.Add(new DimArrowheadShape([P(0, half), P(-s, 0), P(0, -half)],
                    Closed: true, Filled: kind == DimArrowheadKind.DatumTriangleFilled));
                break;
            }
            case DimArrowheadKind.Integral: // đường cong hình chữ S
            {
                var npts = DotSegments + 1;
                var curve = new Vec2[npts];
                for (int i = 0; i <= DotSegments; i++)
                {
                    var u = i / (double)DotSegments;
                    // There are 17 points for u from 0 to 1. Across the line they run from -s/2 to
                    // +s/2; along it they follow one sine period of amplitude 0.25·s, so both ends
                    // sit on the tip line.
                    curve[i] = P(s * BanKinhChamNho * Math.Sin(2.0 * Math.PI * (u - 0.5)), (u - 0.5) * s);
                }
                sh.Add(new DimArrowheadShape(curve, Closed: false, Filled: false));
                break;
            }
        }
        return sh;
    }

    /// <summary>
    /// Build flattens shapes into segments, and Shapes rebuilds them through GroupOpen. Points must
    /// therefore stay in path order, and the closing segment must end exactly on Points[0], which
    /// is how GroupOpen detects closure. Two-point shapes get no closing segment.
    /// </summary>
    private static IReadOnlyList<(Vec2 From, Vec2 To)> TraiThanhDoan(List<DimArrowheadShape> hinh)
    {
        var doan = new List<(Vec2, Vec2)>();
        foreach (var shape in hinh)
        {
            for (int k = 0; k + 1 < shape.Points.Count; k++)
                doan.Add((shape.Points[k], shape.Points[k + 1]));
            if (shape.Closed && shape.Points.Count > 2)
                doan.Add((shape.Points[^1], shape.Points[0]));
        }
        return doan;
    }

    /// <summary>
    /// Nối các đoạn liên tiếp có điểm đầu trùng điểm cuối của đoạn trước thành đường polyline.
    /// Khi điểm cuối của một đoạn trùng điểm đầu của đường thì đường được đóng; đường đóng
    /// được tô nếu <paramref name="filled"/>.
    /// </summary>
    private static IReadOnlyList<DimArrowheadShape> GroupOpen(
        IReadOnlyList<(Vec2 From, Vec2 To)> segments, bool filled)
    {
        var shapes = new List<DimArrowheadShape>();
        int i = 0;
        while (i < segments.Count)
        {
            var path = new List<Vec2> { segments[i].From, segments[i].To };
            bool closed = false;
            i++;
            // Only consecutive segments are chained, and only when one starts exactly where the
            // path ends. Returning to the first point closes the path without repeating it. The
            // break then starts a new shape, so the two rings of OriginIndicator2 stay separate.
            while (i < segments.Count && segments[i].From.Equals(path[^1]))
            {
                if (segments[i].To.Equals(path[0])) { closed = true; i++; break; }
                path.Add(segments[i].To);
                i++;
            }
            // An open path is never filled, even for a filled kind.
            shapes.Add(new DimArrowheadShape(path, closed, closed && filled));
        }
        return shapes;
    }

    internal static DimArrowheadShape OneSegment((Vec2 From, Vec2 To) seg)
        => new([seg.From, seg.To], Closed: false, Filled: false);
}

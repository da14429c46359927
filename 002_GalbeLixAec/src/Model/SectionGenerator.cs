using GalbeLix.Aec.Display;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Model;

/// <summary>
/// Cắt mặt cắt <b>trực tiếp từ mô hình 3D</b> thay vì đùn hình 2D.
///
/// <para><b>Toán học.</b> Các phần tử là khối hộp trục-song-song đùn dọc cao độ
/// nên thân mỗi cái là <c>[x0,x1]×[y0,y1]×[z0,z1]</c>; phần tử có mặt trên dốc thì
/// cạnh trên nghiêng. Cắt một hộp bằng mặt phẳng đứng cho ra một đoạn dọc đường
/// cắt; trên mặt cắt nó hiện ra hình chữ nhật, cạnh trên lấy theo cao độ mặt trên
/// tại hai đầu đoạn.</para>
///
/// <para><b>Lỗ cửa.</b> Tường không dốc có cửa gắn vào được cắt thành các hình chữ
/// nhật còn lại sau khi trừ những lỗ cửa nằm trên đường cắt.</para>
///
/// <para><b>Vị trí.</b> Hình mặt cắt được đặt cạnh đường cắt, dời theo pháp tuyến
/// một khoảng tính bởi <see cref="ComputeOffsetDistance"/>; trục cao độ của mặt cắt
/// trùng với pháp tuyến đó.</para>
/// </summary>
public static class SectionGenerator
{
    /// <summary>
    /// Đệm mặc định cộng thêm ngoài khối xa nhất khi dời mặt cắt khỏi đường cắt.
    /// </summary>
    public const double DefaultOffsetMarginMm = 2000;

    /// <summary>
    /// Sinh các đường bao mặt cắt. <paramref name="offsetMarginMm"/> là đệm
    /// <b>thêm</b> ngoài khối xa nhất khi dời mặt cắt sang bên đường cắt
    /// (xem <see cref="ComputeOffsetDistance"/>).
    /// </summary>
    public static List<CadPolyline> GenerateSection(ProjectDocument doc,
        Vec2 cutStart, Vec2 cutEnd, double defaultWallHeightMm = 3000,
        double offsetMarginMm = DefaultOffsetMarginMm)
    {
        var result = new List<CadPolyline>();
        var cutDir = (cutEnd - cutStart).Normalized();
        var cutLen = Vec2.Distance(cutStart, cutEnd);
        // Stop before any geometry is built when the cut has no length, since cutDir has no
        // meaningful direction then.
        if (cutLen < 1e-6) return result;
        var perp = cutDir.Perp();
        var off = ComputeOffsetDistance(doc, cutStart, perp, offsetMarginMm, defaultWallHeightMm);
        // The section is shifted sideways along the normal, clear of the deepest solid, so it
        // never overlaps the plan.
        var origin = cutStart + perp.Normalized() * off;
        var openingsByWall = OpeningsByWall(doc);

        foreach (var (entity, box) in SectionSolids.TuCaNha(doc, defaultWallHeightMm))
        {
            var span = CutSpanOnBox(cutStart, cutEnd, cutDir, cutLen, box.Min, box.Max);
            if (span is null) continue;
            var (s0, s1) = span.Value;
            if (s1 - s0 < 1e-6) s1 = s0 + 1;

            // Openings are subtracted only from walls with a flat top, since the voided pieces are
            // rectangles whose tops are box.TopMm rather than the sloped profile.
            var voids = entity is AecWall wall && box.Slope is null
                && openingsByWall.TryGetValue(wall.Id, out var openings)
                ? WallOpenings(wall, openings, box, cutStart, cutDir, cutLen, s0, s1)
                : new List<ElevationProjection.OpeningFace>();

            if (voids.Count > 0)
            {
                foreach (var (lo, hi) in ElevationProjection.SubtractVoids(
                    new Vec2(s0, box.BottomMm), new Vec2(s1, box.TopMm), voids))
                    result.Add(new CadPolyline
                    {
                        IsClosed = true, LevelId = doc.ActiveLevelId,
                        Vertices =
                        [
                            SectionToPlan(origin, cutDir, lo.X, lo.Y),
                            SectionToPlan(origin, cutDir, hi.X, lo.Y),
                            SectionToPlan(origin, cutDir, hi.X, hi.Y),
                            SectionToPlan(origin, cutDir, lo.X, hi.Y),
                        ],
                    });
                // The pieces left after subtracting the voids already make up this wall, so the
                // solid outline below is skipped.
                continue;
            }

            // The top height is taken separately at each end of the span, so a sloped top comes
            // out as a slanted edge in the section.
            var topStart = box.TopMmAt(cutStart + cutDir * s0);
            var topEnd = box.TopMmAt(cutStart + cutDir * s1);
            result.Add(new CadPolyline
            {
                IsClosed = true, LevelId = doc.ActiveLevelId,
                Vertices =
                [
                    SectionToPlan(origin, cutDir, s0, box.BottomMm),
                    SectionToPlan(origin, cutDir, s1, box.BottomMm),
                    SectionToPlan(origin, cutDir, s1, topEnd),
                    SectionToPlan(origin, cutDir, s0, topStart),
                ],
            });
        }
        return result;
    }

    /// <summary>
    /// This overload regenerates the outlines with the default offset margin, so its label
    /// positions match only sections built with that margin.
    /// </summary>
    public static List<CadText> GenerateSectionLabels(ProjectDocument doc,
        Vec2 cutStart, Vec2 cutEnd, double defaultWallHeightMm = 3000) =>
        GenerateSectionLabels(doc, cutStart, cutEnd,
            GenerateSection(doc, cutStart, cutEnd, defaultWallHeightMm), defaultWallHeightMm);

    public static List<CadText> GenerateSectionLabels(ProjectDocument doc,
        Vec2 cutStart, Vec2 cutEnd, IReadOnlyList<CadPolyline> polys,
        double defaultWallHeightMm = 3000, double offsetMarginMm = DefaultOffsetMarginMm)
    {
        // Without outlines there is nothing to place labels against, and Min/Max on an empty list
        // would throw.
        if (polys.Count == 0) return [];
        var cutDir = (cutEnd - cutStart).Normalized();
        var perp = cutDir.Perp();
        // The offset must be computed exactly as in GenerateSection, otherwise the labels drift
        // away from the outlines.
        var off = ComputeOffsetDistance(doc, cutStart, perp, offsetMarginMm, defaultWallHeightMm);
        var origin = cutStart + perp.Normalized() * off;
        var heightAxis = cutDir.Perp();

        // Stations are measured from the shifted origin along cutDir, the same frame that
        // SectionToPlan uses.
        var stmin = polys.Min(p => p.Vertices.Min(v => Vec2.Dot(v - origin, cutDir)));
        var stmax = polys.Max(p => p.Vertices.Max(v => Vec2.Dot(v - origin, cutDir)));
        double stc = (stmin + stmax) / 2;
        double zmax = polys.Min(p => p.Vertices.Min(v => Vec2.Dot(v - origin, heightAxis)));
        double zmin = polys.Max(p => p.Vertices.Max(v => Vec2.Dot(v - origin, heightAxis)));
        double elevation = doc.ActiveLevel?.ElevationMm ?? 0;
        string levelName = doc.ActiveLevel?.Name ?? "Level";
        var layerId = doc.GetOrCreateLayer("0").Id;
        var levelId = doc.ActiveLevelId;
        double length = Vec2.Distance(cutStart, cutEnd);
        double h = LevelHeights.StoreyHeightMm(doc.ActiveLevel, defaultWallHeightMm);

        return new()
        {
            new()
            {
                // The storey label sits 300 mm from the extreme height coordinate at the left end
                // of the section. The second label is centred on the cut.
                LayerId = layerId, LevelId = levelId,
                Position = SectionToPlan(origin, cutDir, stmin, zmax - 300),
                Content = $"{levelName} +{elevation / 1000:0.000} m", Height = 250,
            },
            new()
            {
                LayerId = layerId, LevelId = levelId,
                Position = SectionToPlan(origin, cutDir, stc, zmin + 300),
                Content = $"Cut {length / 1000:0.000} m · H={h:0} mm", Height = 250,
            },
        };
    }

    /// <summary>
    /// Khoảng dời từ đường cắt sang mặt cắt: chiều sâu khối xa nhất (tính từ
    /// đường cắt theo pháp tuyến) cộng <paramref name="margin"/>, nhưng không dưới
    /// <paramref name="margin"/>. Đo từ hình hộp thật nên nó không giả định đường
    /// cắt nằm đúng tâm bản vẽ.
    /// </summary>
    public static double ComputeOffsetDistance(ProjectDocument doc,
        Vec2 cutOrigin, Vec2 cutNormal, double margin,
        double defaultWallHeightMm = 3000)
    {
        var n = cutNormal.Normalized();
        double deepest = 0;
        foreach (var (_, box) in SectionSolids.TuCaNha(doc, defaultWallHeightMm))
            foreach (var corner in BoxCorners(box))
            {
                // Only corners on the normal side count; corners behind the cut line give negative
                // depth and never raise deepest.
                var depth = Vec2.Dot(corner - cutOrigin, n);
                if (depth > deepest) deepest = depth;
            }
        // The result is never below margin. Example: the farthest corner is 8000 mm along the
        // normal and margin is 2000, so the offset is 10000.
        return Math.Max(deepest + margin, margin);
    }

    /// <summary>Cửa gắn vào tường, gom theo wall-id để không phải quét lại.</summary>
    static Dictionary<Guid, IReadOnlyList<AecHostedOpening>> OpeningsByWall(ProjectDocument doc) =>
        doc.Constructs
           .SelectMany(c => c.Entities)
           .OfType<AecHostedOpening>()
           .Where(o => o.HostWallId != Guid.Empty)
           .GroupBy(o => o.HostWallId)
           .ToDictionary(g => g.Key, g => (IReadOnlyList<AecHostedOpening>)g.ToList());

    /// <summary>
    /// Các lỗ cửa của tường nằm trên đường cắt, dạng mặt hở trên mặt cắt: khoảng
    /// dọc đường cắt (kẹp trong <c>[s0,s1]</c>) × từ bệ cửa đến đầu cửa (không quá
    /// đỉnh tường).
    /// </summary>
    static List<ElevationProjection.OpeningFace> WallOpenings(AecWall wall,
        IReadOnlyList<AecHostedOpening> openings, ExtrusionBox box, Vec2 cutStart,
        Vec2 cutDir, double cutLen, double s0, double s1)
    {
        var faces = new List<ElevationProjection.OpeningFace>();
        var along = wall.Direction;
        double halfAcross = Math.Max(0, wall.Thickness) / 2;
        foreach (var o in openings)
        {
            // Openings with zero or negative size would give empty voids, so they are skipped.
            if (o.Width <= 0 || o.HeightMm <= 0) continue;
            var hole = CutSpanOnOrientedRect(cutStart, cutDir, cutLen,
                wall.PointAt(o.Parameter), along, o.Width / 2, halfAcross);
            if (hole is null) continue;
            // Sill and head are measured from the wall's bottom, and the head is capped at the
            // wall top so the void never pokes above the wall.
            var hb = box.BottomMm + o.SillMm;
            var ht = Math.Min(box.BottomMm + o.HeadMm, box.TopMm);
            if (ht - hb <= 1e-6) continue;
            // Clamp the hole to this wall's own cut span so the void stays inside the rectangle
            // being subtracted from.
            var a = Math.Max(hole.Value.A, s0);
            var b = Math.Min(hole.Value.B, s1);
            if (b - a <= 1e-6) continue;
            faces.Add(new(new(a, hb), new(b, ht)));
        }
        return faces;
    }

    /// <summary>
    /// Khoảng theo đường cắt nằm trong một hình chữ nhật xoay (không nhất thiết
    /// theo trục toạ độ). Mỗi cặp cạnh đối là một dải song song; kết quả là phần
    /// chung của hai dải, hoặc <c>null</c> khi không có.
    /// </summary>
    internal static (double A, double B)? CutSpanOnOrientedRect(Vec2 cutStart,
        Vec2 cutDir, double cutLen, Vec2 center, Vec2 axis,
        double halfAlong, double halfAcross)
    {
        var t0 = 0.0;
        var t1 = cutLen;
        foreach (var (normal, half) in new[] { (axis, halfAlong), (axis.Perp(), halfAcross) })
        {
            var d0 = Vec2.Dot(cutStart - center, normal);
            var dd = Vec2.Dot(cutDir, normal);
            // When the cut runs parallel to the slab, the whole cut is either inside it or outside
            // it, so only the start offset d0 decides.
            if (Math.Abs(dd) < 1e-12)
            {
                if (Math.Abs(d0) > half) return null;
                continue;
            }
            // Each pair of opposite edges is a slab |dot(p - center, normal)| <= half, and these
            // are the cut parameters where the line enters and leaves it. Example: d0 = -500, dd =
            // 1, half = 200 gives ta = 300 and tb = 700.
            var ta = (-half - d0) / dd;
            var tb = (half - d0) / dd;
            // A negative dd reverses entry and exit, so the pair is swapped to keep ta <= tb
            // before intersecting with [t0,t1].
            if (ta > tb) (ta, tb) = (tb, ta);
            t0 = Math.Max(t0, ta);
            t1 = Math.Min(t1, tb);
            // Stop as soon as the running interval is empty, because a later slab cannot widen it
            // again.
            if (t1 - t0 <= 1e-6) return null;
        }
        return t1 - t0 > 1e-6 ? (t0, t1) : null;
    }

    /// <summary>Điểm (độ dọc 2D, cao độ) thành điểm thế giới trên mặt phẳng cắt.</summary>
    internal static Vec2 SectionToPlan(Vec2 origin, Vec2 cutDir, double station, double height) =>
        origin + cutDir * station + cutDir.Perp() * height;

    /// <summary>
    /// Khoảng <c>[tMin,tMax]</c> theo đường cắt mà hộp chữ nhật nằm trong, hoặc
    /// <c>null</c> khi không dính vào mặt cắt.
    /// </summary>
    internal static (double A, double B)? CutSpanOnBox(Vec2 cutStart, Vec2 cutEnd,
        Vec2 cutDir, double cutLen, Vec2 min, Vec2 max)
    {
        var hits = new List<double>();
        if (PointInRect(cutStart, min, max)) hits.Add(0);
        if (PointInRect(cutEnd, min, max)) hits.Add(cutLen);
        var edges = new (Vec2 P, Vec2 Q)[]
        {
            (new(min.X, min.Y), new(max.X, min.Y)),
            (new(max.X, min.Y), new(max.X, max.Y)),
            (new(max.X, max.Y), new(min.X, max.Y)),
            (new(min.X, max.Y), new(min.X, min.Y)),
        };
        foreach (var (p, q) in edges)
            if (TrySegmentIntersection(cutStart, cutEnd, p, q, out var ip))
                hits.Add(Vec2.Dot(ip - cutStart, cutDir));

        // Drop hits that fall outside the cut segment, keeping a 1e-6 tolerance so hits exactly at
        // either end survive rounding.
        hits = hits.Where(t => t >= -1e-6 && t <= cutLen + 1e-6).ToList();
        if (hits.Count == 0) return null;
        double tMin = hits.Min(), tMax = hits.Max();
        // A single hit, such as a cut that only touches a corner, gives a zero-length span and is
        // treated as no intersection.
        return tMax - tMin < 1e-6 ? null : (tMin, tMax);
    }

    /// <summary>4 góc mặt bằng của hộp đùn chữ nhật.</summary>
    static IEnumerable<Vec2> BoxCorners(ExtrusionBox box)
    {
        yield return box.Min;
        yield return new Vec2(box.Max.X, box.Min.Y);
        yield return box.Max;
        yield return new Vec2(box.Min.X, box.Max.Y);
    }

    static bool PointInRect(Vec2 p, Vec2 min, Vec2 max)
        => p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y;

    /// <summary>Giao điểm của hai đoạn thẳng (kể cả đầu mút).</summary>
    static bool TrySegmentIntersection(Vec2 a1, Vec2 a2, Vec2 b1, Vec2 b2, out Vec2 ip)
    {
        ip = Vec2.Zero;
        var d1 = a2 - a1;
        var d2 = b2 - b1;
        var denom = Vec2.Cross(d1, d2);
        // Parallel or collinear edges report no hit. The endpoint checks in CutSpanOnBox still
        // catch a cut that runs along an edge.
        if (Math.Abs(denom) < 1e-12) return false;
        // t is the position along the cut segment and u the position along the box edge. Both must
        // lie in [0,1], with a small tolerance so that endpoints count.
        var t = Vec2.Cross(b1 - a1, d2) / denom;
        var u = Vec2.Cross(b1 - a1, d1) / denom;
        if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return false;
        ip = a1 + d1 * t;
        return true;
    }
}

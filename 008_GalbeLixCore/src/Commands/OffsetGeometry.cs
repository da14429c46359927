using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public static class OffsetGeometry
{
    /// <summary>Ngưỡng cạnh &quot;suy biến&quot; dùng chung khi offset — đoạn ngắn hơn bị loại.</summary>
    public const double MinEdgeLen = 1e-9;

    /// <summary>Khoảng cách từ một điểm đến đường của entity (dùng để chọn đối tượng khi OFFSET).</summary>
    public static double PickDistance(Entity ent, Vec2 point, double tol)
    {
        switch (ent)
        {
            case CadLine l: return CadLine.PointToSegmentDistance(point, l.Start, l.End);
            case CadCircle c: return Math.Abs(Vec2.Distance(point, c.Center) - c.Radius);
            case CadPolyline pl when pl.Vertices.Count >= 2:
                double edge = pl.Segments().Select(sg => KhoangCachToiDoan(sg.Dau, sg.Cuoi, sg.Bulge, point)).DefaultIfEmpty(double.MaxValue).Min();
                // A pick inside a closed polyline is reported as at most half the tolerance, so
                // clicking within the shape selects it even when it is far from every edge.
                if (pl.IsClosed && pl.Vertices.Count >= 3 && PointInPolygon(point, pl.HasArcs ? pl.Flatten() : pl.Vertices))
                    return Math.Min(edge, tol * 0.5);
                return edge;
            case CadArc arc when arc.TryGetSweep(out var center, out var radius, out var a0, out var quet):
                double da = Math.Atan2(point.Y - center.Y, point.X - center.X);
                if (!TrongQuet(da, a0, quet))
                    return Math.Min(Vec2.Distance(point, arc.Start), Vec2.Distance(point, arc.End));
                return Math.Abs(Vec2.Distance(point, center) - radius);
            case CadXline xl:
                return CadXline.PointToLineDistance(point, xl.Point, xl.Direction);
            case CadRay ry:
                return CadRay.PointToRayDistance(point, ry.Point, ry.Direction);
            case CadSpline sp:
                return KhoangCachToiDuongMau(DuongMauSpline(sp), point);
            default:
                return double.MaxValue;
        }
    }

    /// <summary>Đường mẫu của spline: các điểm lấy mẫu của chính đường cong đã vẽ, bỏ điểm trùng.</summary>
    private static List<Vec2> DuongMauSpline(CadSpline sp)
    {
        var pts = new List<Vec2>();
        foreach (var v in sp.SamplePoints(48))
            if (pts.Count == 0 || Vec2.Distance(pts[^1], v) > MinEdgeLen) pts.Add(v);   // bỏ đỉnh trùng đỉnh trước
        if (sp.IsClosed && pts.Count > 2 && Vec2.Distance(pts[0], pts[^1]) <= MinEdgeLen)
            pts.RemoveAt(pts.Count - 1);                                               // spline khép: đuôi trùng đầu
        return pts;
    }

    /// <summary>Khoảng cách tới đường mẫu (khép: nối đỉnh cuối &rarr; đầu; còn hở thì không).</summary>
    private static double KhoangCachToiDuongMau(List<Vec2> mau, Vec2 p, bool khep = false)
    {
        double best = double.MaxValue;
        int n = khep ? mau.Count : mau.Count - 1;
        for (int i = 0; i < n; i++)
            best = Math.Min(best, CadLine.PointToSegmentDistance(p, mau[i], mau[(i + 1) % mau.Count]));
        return best;
    }

    // ===== Spline (Fit Points) =================================================

    /// <summary>Offset spline: đẩy từng điểm của đường mẫu theo pháp tuyến về phía pick, giữ xen kẽ làm fit point
    /// của spline qua điểm mới. Điểm đẩy nằm quá gần đường gốc bị bỏ, khi đó spline mới không còn khép.</summary>
    public static bool TryOffsetSpline(CadSpline source, double distance, Vec2 pick, out CadSpline? result)
    {
        result = null;
        if (!double.IsFinite(distance) || distance <= 0) return false;
        var mau = DuongMauSpline(source);                   // khớp với chính đường cong đã vẽ
        if (mau.Count < 3) return false;
        bool khep = source.IsClosed;
        int n = mau.Count;
        int canh = -1;
        double best = double.MaxValue;
        for (int i = 0, m = khep ? n : n - 1; i < m; i++)   // spline tự giao: lấy cạnh gần pick NHẤT
        {
            double d_i = CadLine.PointToSegmentDistance(pick, mau[i], mau[(i + 1) % n]);
            if (d_i < best) { best = d_i; canh = i; }
        }
        // The side comes from the sign of the cross product of the nearest edge with the pick; +1
        // means the pick is to the left of the sampled direction, and a pick exactly on the edge
        // counts as left.
        double phia = Vec2.Cross(mau[(canh + 1) % n] - mau[canh], pick - mau[canh]) >= 0 ? 1 : -1;
        var raw = new List<Vec2>(n);
        bool vuotTiepTuyen = true;                          // còn đúng khi mọi điểm đều đẩy được hợp lệ
        for (int i = 0; i < n; i++)
        {
            // An open spline clamps the neighbour index at both ends, so the end tangents are
            // one-sided differences while inner points use centered differences.
            var truoc = khep ? mau[(i + n - 1) % n] : mau[Math.Max(i - 1, 0)];
            var sau = khep ? mau[(i + 1) % n] : mau[Math.Min(i + 1, n - 1)];
            var tiepTuyen = sau - truoc;
            if (tiepTuyen.Length < 1e-12) { vuotTiepTuyen = false; continue; }
            var phap = tiepTuyen.Normalized();
            var dich = new Vec2(-phap.Y, phap.X) * (phia * distance);
            var dyEm = mau[i] + dich;
            // A shifted point that ends up closer than 98% of the distance to any part of the
            // source curve lies inside a tight bend or a self-crossing, so it is dropped; any drop
            // also keeps a closed spline from being closed again.
            if (KhoangCachToiDuongMau(mau, dyEm, khep) < distance * 0.98) { vuotTiepTuyen = false; continue; }   // dịch quá gần đường gốc → bỏ
            raw.Add(dyEm);
        }
        const int stride = 2;                               // giữ điểm xen kẽ làm fit point
        var fit = new List<Vec2>();
        for (int i = 0; i < raw.Count; i += stride) fit.Add(raw[i]);
        // Taking every second point could skip the last shifted point; it is added back so the new
        // spline still reaches the end. For 6 raw points, indexes 0, 2 and 4 are kept and 5 is
        // added.
        if (raw.Count > 0 && (raw.Count - 1) % stride != 0) fit.Add(raw[^1]);  // giữ đỉnh cuối
        if (fit.Count < 2) return false;
        result = (CadSpline)source.CloneEntity();
        result.Kieu = KieuSpline.QuaDiem;
        result.ControlPoints = fit;
        result.Knots = new List<double>();
        result.Weights = new List<double>();
        result.TiepTuyenDau = result.TiepTuyenCuoi = null;
        result.KieuNut = NutSpline.DayCung;
        // The result stays closed only when the source was closed, no point was dropped and at
        // least three fit points remain; otherwise the closing span would cross a gap.
        result.IsClosed = khep && vuotTiepTuyen && fit.Count >= 3;
        return true;
    }

    /// <summary>Offset đường tròn: offset về phía chuột, bán kính không âm.</summary>
    public static bool TryOffsetCircle(CadCircle source, double distance, Vec2 pick, out CadCircle? result)
    {
        result = null;
        if (distance <= 0 || source.Radius <= MinEdgeLen) return false;
        // A pick exactly on the circle counts as outside and grows the radius.
        bool outside = Vec2.Distance(pick, source.Center) >= source.Radius;
        double newR = outside ? source.Radius + distance : source.Radius - distance;
        if (newR <= MinEdgeLen) return false;
        result = (CadCircle)source.CloneEntity();
        result.Radius = newR;
        return true;
    }

    /// <summary>Offset đoạn thẳng: dời song song về phía pick.</summary>
    public static bool TryOffsetLine(CadLine source, double distance, Vec2 pick, out CadLine? result)
    {
        result = null;
        if (distance <= 0) return false;
        var d = source.End - source.Start;
        if (d.Length < MinEdgeLen) return false;
        var normal = d.Normalized().Perp();
        var mid = new Vec2((source.Start.X + source.End.X) / 2, (source.Start.Y + source.End.Y) / 2);
        // The side test is taken from the segment midpoint, so picks beyond either end still
        // resolve by their perpendicular side.
        if (Vec2.Dot(pick - mid, normal) < 0) normal = -normal;
        result = (CadLine)source.CloneEntity();
        result.Start = source.Start + normal * distance;
        result.End = source.End + normal * distance;
        return true;
    }

    /// <summary>Offset đường dựng (không áp dụng cho <see cref="CadLine"/>): bản sao dời song song về phía pick,
    /// theo điểm và hướng do <c>XlineCommand.TryLineOf</c> trả về.</summary>
    public static bool TryOffsetConstruction(Entity source, double distance, Vec2 pick, out Entity? result)
    {
        result = null;
        if (distance <= 0) return false;
        if (!XlineCommand.TryLineOf(source, out var a, out var b)) return false;
        // CadLine is turned away after TryLineOf, so plain lines go through TryOffsetLine instead.
        if (source is CadLine) return false;

        var normal = b.Perp();
        // Pháp tuyến hướng về phía pick.
        if (Vec2.Dot(pick - a, normal) < 0) normal = -normal;

        var copy = source.CloneEntity();
        copy.Transform(p => p + normal * distance);
        result = copy;
        return true;
    }

    /// <summary>Offset một đoạn của polyline hở: lấy đoạn gần pick nhất, dời về phía pick,
    /// trả về polyline 2 đỉnh giữ bề rộng của đoạn đó.</summary>
    public static bool TryOffsetOpenPolylineSegment(CadPolyline source, double distance, Vec2 pick, out CadPolyline? result)
    {
        result = null;
        if (distance <= 0 || source.Vertices.Count < 2) return false;
        var segIdx = NearestSegment(source, pick).index;
        var a = source.Vertices[segIdx];
        var b = source.Vertices[segIdx + 1];
        var d = b - a;
        if (d.Length < MinEdgeLen) return false;
        var normal = d.Normalized().Perp();
        var mid = new Vec2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        if (Vec2.Dot(pick - mid, normal) < 0) normal = -normal;
        // Only the centerline moves; the segment's start and end widths are copied unchanged.
        var (w0, w1) = source.WidthAt(segIdx);   // đoạn giữ NGUYÊN bề rộng &rarr; chỉ dời đường TÂM
        result = new CadPolyline
        {
            Vertices = new List<Vec2>(2) { a + normal * distance, b + normal * distance },
            Width = source.Width,
            LayerId = source.LayerId,
            LevelId = source.LevelId,
        };
        result.ApplyWidths([(w0, w1)]);
        return true;
    }

    /// <summary>Arc thường: offset đồng tâm, bán kính mới = r ± distance.</summary>
    public static bool TryOffsetArc(CadArc source, double distance, Vec2 pick, out CadArc? result)
    {
        result = null;
        if (distance <= 0 || !source.TryGetCircle(out var center, out var r)) return false;
        bool outside = Vec2.Distance(pick, center) >= r;
        double newR = outside ? r + distance : r - distance;
        if (newR <= MinEdgeLen) return false;
        var k = newR / r;
        result = (CadArc)source.CloneEntity();
        // Start, Mid and End are each scaled about the center by newR / r, so the three-point arc
        // keeps its angles.
        result.Start = center + (source.Start - center) * k;
        result.Mid = center + (source.Mid - center) * k;
        result.End = center + (source.End - center) * k;
        return true;
    }

    /// <summary>Khoảng cách từ điểm đến một đoạn polyline: đoạn cong → đường tròn chứa cung + biên cung.</summary>
    public static double KhoangCachToiDoan(Vec2 tu, Vec2 toi, double bulge, Vec2 p)
    {
        if (!BulgeArc.TryResolve(tu, toi, bulge, out var center, out var radius, out var a0, out var quet))
            return CadLine.PointToSegmentDistance(p, tu, toi);
        return TrongQuet(Math.Atan2(p.Y - center.Y, p.X - center.X), a0, quet)
            ? Math.Abs(Vec2.Distance(p, center) - radius)
            : Math.Min(Vec2.Distance(p, tu), Vec2.Distance(p, toi));
    }

    /// <summary>Góc có nằm trong cung quét <paramref name="quet"/> (radian) bắt đầu từ <paramref name="a0"/>.</summary>
    private static bool TrongQuet(double a, double a0, double quet)
    {
        var delta = a - a0;
        if (quet >= 0)
        {
            delta %= 2 * Math.PI;
            if (delta < 0) delta += 2 * Math.PI;
            // The small allowance keeps angles exactly at the sweep end inside despite rounding.
            return delta <= quet + 1e-12;
        }
        delta %= 2 * Math.PI;
        // For a clockwise sweep, delta is brought into (-2π, 0] to compare with the negative quet.
        if (delta > 0) delta -= 2 * Math.PI;
        return delta >= quet - 1e-12;
    }

    public static bool TryOffsetPolyline(CadPolyline source, double distance, Vec2 pick, out CadPolyline? result)
    {
        result = null;
        if (distance <= 0 || source.Vertices.Count < 2) return false;
        var doan = source.Segments().ToList();          // mỗi phần tử: điểm/điểm + bulge
        int n = doan.Count;
        if (n == 0) return false;
        // Any zero-length segment makes the offset fail, since it has no direction to shift along.
        if (doan.Any(gd => Vec2.Distance(gd.Dau, gd.Cuoi) < MinEdgeLen)) return false;   // cạnh suy biến
        int canh = 0;
        double best = double.MaxValue;
        for (int i = 0; i < n; i++)                     // ưu tiên cạnh sát pick NHẤT
        {
            var dPick = KhoangCachToiDoan(doan[i].Dau, doan[i].Cuoi, doan[i].Bulge, pick);
            if (dPick < best) { best = dPick; canh = i; }
        }

        // Phía dời = phía pick so với đoạn gần nhất.
        var (tuG, toiG, bulgeG) = doan[canh];
        double phia;
        if (BulgeArc.TryResolve(tuG, toiG, bulgeG, out var tamG, out var boG, out _, out _))
            phia = Vec2.Distance(pick, tamG) < boG == bulgeG > 0 ? 1 : -1;   // pick lệch về phía TÂM hay ra ngoài cung
        else
            phia = Vec2.Cross(toiG - tuG, pick - tuG) >= 0 ? 1 : -1;
        var d = phia * distance;

        // Đẩy từng đoạn (giữ bulge), rồi nối các đoạn kề bằng giao hai đường/giao đường-đường tròn.
        var dauMoi = new Vec2[n];
        var cuoiMoi = new Vec2[n];
        var tamCung = new Vec2?[n];                     // đoạn cong: tâm + bán kính đã đẩy
        var rCung = new double[n];
        Vec2[] Noi(int gt, int hi) // cuối đoạn gt ↔ đầu đoạn hi (cùng đỉnh) → 1 hoặc 2 đỉnh
        {
            var t = cuoiMoi[gt]; var dvHi = dauMoi[hi];
            // The tolerance grows with the distance, so at 1000 units two endpoints within 1e-6
            // count as one vertex and no joining segment is added.
            if (Vec2.Distance(t, dvHi) <= Math.Max(MinEdgeLen, distance * MinEdgeLen)) return new[] { t };
            var goc = doan[gt].Cuoi;                    // đỉnh gốc chung — chọn giao GẦN NHẤT
            var diem = new List<Vec2>();
            bool congGt = tamCung[gt].HasValue;
            if (!tamCung[gt].HasValue && !tamCung[hi].HasValue)
            {
                // Cả hai thẳng: nối bằng giao hai đường.
                Vec2 du1 = cuoiMoi[gt] - dauMoi[gt], du2 = cuoiMoi[hi] - dauMoi[hi];
                if (TryInfiniteLineIntersection(dauMoi[gt], du1.Normalized(), dauMoi[hi], du2.Normalized(), out var ip)) diem.Add(ip);
            }
            else if (congGt && tamCung[hi].HasValue)
            {
                // Cung ↔ cung: giao hai đường tròn.
                diem.AddRange(GiaoTronTron(tamCung[gt]!.Value, rCung[gt], tamCung[hi]!.Value, rCung[hi]));
            }
            else
            {
                // Thẳng ↔ cung: giao đường thẳng với đường tròn chứa cung.
                Vec2 c1 = congGt ? tamCung[gt]!.Value : tamCung[hi]!.Value;
                double r1 = congGt ? rCung[gt] : rCung[hi];
                Vec2 diemThang = congGt ? dauMoi[hi] : dauMoi[gt];
                Vec2 huongThang = (congGt ? cuoiMoi[hi] : cuoiMoi[gt]) - diemThang;
                diem.AddRange(GiaoThangTron(diemThang, huongThang, c1, r1));
            }
            // No intersection (parallel lines, or circles that miss) leaves both offset endpoints
            // in place, and the caller inserts a straight joining segment between them.
            if (diem.Count == 0) return new[] { t, dvHi };
            // When the joint meets at two points (line or arc against a circle), the one nearest
            // the shared source vertex is kept; the far one belongs to the other side of the
            // circle.
            return new[] { diem.OrderBy(ml => Vec2.Distance(ml, goc)).First() };
        }

        for (int i = 0; i < n; i++)
        {
            var (tuGoc, toiGoc, bulgeGoc) = doan[i];
            if (BulgeArc.TryResolve(tuGoc, toiGoc, bulgeGoc, out var centerI, out var radiusI, out _, out _))
            {
                // A positive bulge moves toward the center by d and a negative one moves away; a
                // radius that would reach zero or below makes the whole offset fail rather than
                // flip the arc.
                if (bulgeGoc > 0 ? radiusI - d <= MinEdgeLen : radiusI + d <= MinEdgeLen) return false;   // bán kính mới suy biến
                // Scaling the endpoints about the center by k = newR / r keeps them on the same
                // rays; for example r = 10 and d = 2 with a positive bulge gives k = 0.8.
                var k = ((bulgeGoc > 0) ? radiusI - d : radiusI + d) / radiusI;
                dauMoi[i] = centerI + (tuGoc - centerI) * k;
                cuoiMoi[i] = centerI + (toiGoc - centerI) * k;
                tamCung[i] = centerI;
                rCung[i] = (bulgeGoc > 0 ? radiusI - d : radiusI + d);
            }
            else
            {                                           // đoạn thẳng: dịch vuông góc theo phía d.
                var h = toiGoc - tuGoc;
                var u = h.Normalized();
                var dich = u.Perp() * d;
                dauMoi[i] = tuGoc + dich;
                cuoiMoi[i] = toiGoc + dich;
            }
        }

        var verts = new List<Vec2>();
        var bulgesMoi = new List<double>();
        var widthsMoi = new List<(double w0, double w1)>();
        var chiso = new List<int>();                    // đoạn gốc tương ứng từng đỉnh mới (-1 = đoạn nối thêm)
        if (!source.IsClosed)
        {
            verts.Add(dauMoi[0]);
            for (int i = 0; i < n - 1; i++)
            {
                var noi = Noi(i, i + 1);
                verts.Add(noi[0]); chiso.Add(i);
                if (noi.Length == 2) { verts.Add(noi[1]); chiso.Add(-1); }
            }
            verts.Add(cuoiMoi[n - 1]); chiso.Add(n - 1);
        }
        else
        {
            // For a closed polyline the joint between the last and the first segment is computed
            // first, so the vertex list starts at the point that replaces old vertex 0 and the
            // loop closes on that same joint.
            var noiDong = Noi(n - 1, 0);
            verts.Add(noiDong[^1]);                      // bắt đầu tại nối (đỉnh 0 cũ)
            for (int i = 0; i < n; i++)
            {
                chiso.Add(i);
                if (i < n - 1)
                {
                    var noi = Noi(i, i + 1);
                    verts.Add(noi[0]);
                    if (noi.Length == 2) { chiso.Add(-1); verts.Add(noi[1]); }
                }
                else if (noiDong.Length == 2) { verts.Add(noiDong[0]); chiso.Add(-1); }
            }
        }

        // Gắn bulge cho đoạn bắt đầu tại mỗi đỉnh; đoạn nối thêm là đoạn thẳng.
        int soDinh = source.IsClosed ? verts.Count : verts.Count - 1;
        // Each drawn segment needs exactly one entry in the segment-index list; if the join logic
        // produced a different count, the bulges and widths could not be matched to segments, so
        // the result is rejected.
        if (chiso.Count != soDinh) return false;
        for (int i = 0; i < soDinh; i++)
        {
            var p1 = verts[i]; var p2 = verts[(i + 1) % verts.Count];
            if (Vec2.Distance(p1, p2) < MinEdgeLen) return false;
            var j = chiso[i];
            // An inserted joining segment is straight and takes the end width of the preceding
            // source segment at both ends, so the width carries on unchanged across the gap.
            if (j < 0) { bulgesMoi.Add(0); widthsMoi.Add((source.WidthAt(chiso[(i - 1 + soDinh) % soDinh]).Item2, source.WidthAt(chiso[(i - 1 + soDinh) % soDinh]).Item2)); continue; }
            var (tuGoc, toiGoc, bulgeGoc) = doan[j];
            widthsMoi.Add(source.WidthAt(j));
            if (tamCung[j] is { } centerJ)
            {
                var c0 = Math.Atan2(p1.Y - centerJ.Y, p1.X - centerJ.X);
                var quet = Math.Atan2(p2.Y - centerJ.Y, p2.X - centerJ.X) - c0;
                // A positive source bulge forces the new sweep into (0, 2π] and a negative one
                // into [-2π, 0), so the offset arc turns the same way as the source arc even when
                // atan2 wraps across ±π.
                if (bulgeGoc > 0) { while (quet <= 0) quet += 2 * Math.PI; while (quet > 2 * Math.PI) quet -= 2 * Math.PI; }
                else { while (quet >= 0) quet -= 2 * Math.PI; while (quet < -2 * Math.PI) quet += 2 * Math.PI; }   // cung mới CÙNG CHIỀU cung gốc
                // The rebuilt sweep must stay within half a turn of the original sweep
                // (4·atan(bulge)); a larger difference means the joins flipped the arc to its
                // complementary side, so the whole offset is refused rather than drawing a wrapped
                // arc.
                if (Math.Abs(quet - 4 * Math.Atan(bulgeGoc)) > Math.PI) return false;   // góc quét lệch quá 180° so với bản gốc
                bulgesMoi.Add(Math.Tan(quet / 4));
            }
            else if (Vec2.Dot(p2 - p1, toiGoc - tuGoc) <= 0) return false;          // chiều đoạn NGƯỢC gốc = đoạn bị lộn
            else bulgesMoi.Add(0);
        }

        var moi = (CadPolyline)source.CloneEntity();
        moi.Vertices = verts;
        // Bulges are stored only when at least one segment is curved; all-straight results keep an
        // empty list.
        moi.Bulges = bulgesMoi.Any(b => !BulgeArc.IsStraight(b)) ? bulgesMoi : new List<double>();
        moi.IsClosed = source.IsClosed;
        moi.StartWidths = new List<double>();
        moi.EndWidths = new List<double>();
        if (source.CoBeRongTungDoan())
            moi.ApplyWidths(widthsMoi);                  // mỗi ĐOẠN giữ chiều rộng của mình
        // Polyline khép: loại kết quả suy biến, lộn chiều, hoặc dời ra mà diện tích không tăng.
        if (source.IsClosed)
        {
            var dienCu = SignedArea(source.Flatten());
            var dienMoi = SignedArea(moi.Flatten());
            // A sign flip of the signed area means the loop turned inside out because the distance
            // was larger than the shape allows.
            if (Math.Abs(dienMoi) < 1e-6 || Math.Sign(dienMoi) != Math.Sign(dienCu)) return false;   // lộn/suy biến
            // A closed polyline pushed toward its interior (the signed-area sign and the offset
            // side agree) must shrink; if the area did not drop, the joins folded outward and the
            // result is rejected.
            if (dienCu > 0 == d > 0 && Math.Abs(dienMoi) >= Math.Abs(dienCu)) return false;
        }
        result = moi;
        return true;
    }

    /// <summary>Giao điểm của đường thẳng qua <paramref name="p"/> theo <paramref name="huong"/> với đường tròn tâm <paramref name="c"/>, bán kính <paramref name="r"/>.</summary>
    private static IEnumerable<Vec2> GiaoThangTron(Vec2 p, Vec2 huong, Vec2 c, double r)
    {
        var u = huong.Normalized();
        var w = p - c;
        var b = Vec2.Dot(w, u);
        var cDau = Vec2.Dot(w, w) - r * r;
        var deTho = b * b - cDau;
        if (deTho < 0) yield break;
        var canh = Math.Sqrt(deTho);
        yield return p + u * (-b - canh);
        if (canh > 0) yield return p + u * (-b + canh);
    }

    /// <summary>Giao hai đường tròn. Đồng tâm, rời nhau hoặc chứa nhau = không có giao điểm; tiếp xúc = một điểm.</summary>
    private static IEnumerable<Vec2> GiaoTronTron(Vec2 c1, double r1, Vec2 c2, double r2)
    {
        var d = Vec2.Distance(c1, c2);
        if (d < 1e-12 || d > r1 + r2 || d < Math.Abs(r1 - r2)) yield break;
        var a = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
        var deTho = r1 * r1 - a * a;
        var h = deTho > 0 ? Math.Sqrt(deTho) : 0;
        // When the two offset circles meet tangentially, h is zero and only one point is returned,
        // so a tangent joint yields a single vertex rather than a duplicated pair.
        var u = (c2 - c1) * (1 / d);
        var diemGiua = c1 + u * a;
        yield return diemGiua + u.Perp() * h;
        if (h > 0) yield return diemGiua - u.Perp() * h;
    }

    /// <summary>Offset polyline khép kín — tham số pick = phía, offset cả chiều trong/ngoài.</summary>
    public static bool TryOffsetClosedPolyline(CadPolyline source, double distance, Vec2 pick, out CadPolyline? result) =>
        TryOffsetClosedPolyline(source, distance, pick, 0, out result);

    /// <summary>Biến thể có kiểu lấp góc <paramref name="gapType"/>: 0=extend (nối giao hai cạnh đã dời, mặc định),
    /// 1=fillet (cung bán kính |offset| quanh đỉnh gốc, xấp xỉ bằng đỉnh), 2=chamfer (hai đỉnh nối thẳng).</summary>
    public static bool TryOffsetClosedPolyline(CadPolyline source, double distance, Vec2 pick, int gapType, out CadPolyline? result)
    {
        result = null;
        if (distance <= 0 || !source.IsClosed || source.Vertices.Count < 3) return false;
        gapType = Math.Clamp(gapType, 0, 2);
        var verts = source.Vertices;
        int n = verts.Count;
        for (int i = 0; i < n; i++)                        // loại cạnh suy biến
            if ((verts[(i + 1) % n] - verts[i]).Length < MinEdgeLen) return false;

        // Chiều dời: theo pick trong/ngoài và chiều đi của đa giác (shoelace).
        var dienGoc = SignedArea(verts);
        if (Math.Abs(dienGoc) < 1e-12) return false;
        var pickTrong = PointInPolygon(pick, verts);
        var dichChieu = pickTrong ? 1.0 : -1.0;
        // On a clockwise polygon the left normal points outward, so the direction is flipped to
        // keep "pick inside" meaning shrink.
        if (dienGoc <= 0) dichChieu = -dichChieu;
        var dich = dichChieu * distance;

        // Đẩy từng cạnh theo pháp tuyến trái.
        var dauDoan = new Vec2[n];
        var cuoiDoan = new Vec2[n];
        for (int i = 0; i < n; i++)
            if (!TryOffsetEdgeSegment(verts, i, dich, out dauDoan[i], out cuoiDoan[i])) return false;

        var (offsetVerts, offsetWidths) = (new List<Vec2>(gapType == 0 ? n : n * 4), new List<(double, double)>());
        for (int i = 0; i < n; i++)
        {
            int prev = (i - 1 + n) % n;
            var (w0, w1) = source.WidthAt(i);               // bề rộng đầu/cuối của đoạn i
            var wTruoc = source.WidthAt(prev).Item2;        // bề rộng cuối của đoạn trước
            if (gapType == 0)                               // extend: đỉnh mới tại giao hai cạnh đã dời
            {
                if (!TryOffsetCorner(verts, i, dich, out var nx)) return false;
                offsetVerts.Add(nx);
                offsetWidths.Add((w0, w1));
            }
            else if (gapType == 2)                          // chamfer: hai đỉnh nối thẳng
            {
                offsetVerts.Add(cuoiDoan[prev]);            // cuối cạnh trước (đã offset)
                offsetVerts.Add(dauDoan[i]);                // đầu cạnh i (đã offset)
                offsetWidths.Add((wTruoc, w0));
                offsetWidths.Add((w0, w1));
            }
            else
            {                                               // fillet: cung quanh đỉnh gốc
                int idxCur = offsetVerts.Count;
                AppendFilletArc(offsetVerts, verts[i], cuoiDoan[prev], dauDoan[i], Math.Abs(dich));
                // AppendFilletArc adds seven points (from, five inner, to), so six arc spans
                // receive widths that run evenly from the previous end width to w0.
                int soDinhArc = offsetVerts.Count - idxCur - 1;
                for (int k = 0; k < soDinhArc; k++)         // nội suy bề rộng đều trên các đoạn của cung
                    offsetWidths.Add((wTruoc + (w0 - wTruoc) * k / soDinhArc, wTruoc + (w0 - wTruoc) * (k + 1.0) / soDinhArc));
                offsetWidths.Add((w0, w1));
            }
        }

        if (offsetVerts.Count < 3) return false;
        var dienMoi = SignedArea(offsetVerts);
        if (Math.Abs(dienMoi) < 1e-6) return false;         // suy biến
        if (Math.Sign(dienMoi) != Math.Sign(dienGoc)) return false;   // lộn trong-ngoài khi offset quá xa
        // A pick inside must shrink the area by more than 1e-6, or the result is rejected.
        if (pickTrong && Math.Abs(dienMoi) >= Math.Abs(dienGoc) - 1e-6) return false;   // pick trong = phải GIẢM diện tích ("co vào")
        for (int i = 0; i < offsetVerts.Count; i++)         // mọi cạnh offset phải dài hơn MinEdgeLen
            if ((offsetVerts[(i + 1) % offsetVerts.Count] - offsetVerts[i]).Length < MinEdgeLen) return false;
        result = new CadPolyline { Vertices = offsetVerts, IsClosed = true, Width = source.Width, LayerId = source.LayerId, LevelId = source.LevelId };
        // Widths are applied only when there is one pair per vertex.
        if (offsetWidths.Count == offsetVerts.Count)        // chỉ gán bề rộng từng đoạn khi số lượng khớp
            result.ApplyWidths(offsetWidths);
        return true;
    }

    /// <summary>Đỉnh mới (extend): giao hai cạnh kề đỉnh gốc sau khi dời.</summary>
    private static bool TryOffsetCorner(IReadOnlyList<Vec2> verts, int cornerIndex, double offset, out Vec2 corner)
    {
        corner = default;
        int n = verts.Count;
        int prev = (cornerIndex - 1 + n) % n;
        if (!TryOffsetEdgeLine(verts, prev, offset, out var p1, out var d1)) return false;
        if (!TryOffsetEdgeLine(verts, cornerIndex, offset, out var p2, out var d2)) return false;
        if (TryInfiniteLineIntersection(p1, d1, p2, d2, out corner)) return true;
        // 2 đường song song — fallback dời đỉnh theo tổng pháp tuyến trái hai cạnh
        var n1 = EdgeLeftNormal(verts, prev);
        var n2 = EdgeLeftNormal(verts, cornerIndex);
        var mid = n1 + n2;
        if (mid.Length < MinEdgeLen) return false;
        corner = verts[cornerIndex] + mid.Normalized() * offset;
        return true;
    }

    /// <summary>Đẩy cạnh #i theo pháp tuyến TRÁI &rarr; hai đầu mút mới của cạnh.</summary>
    private static bool TryOffsetEdgeSegment(IReadOnlyList<Vec2> verts, int edgeIndex, double offset, out Vec2 start, out Vec2 end)
    {
        start = default; end = default;
        int n = verts.Count;
        var p = verts[edgeIndex];
        var d = verts[(edgeIndex + 1) % n] - p;
        if (d.Length < MinEdgeLen) return false;
        var normal = d.Normalized().Perp();
        start = p + normal * offset;
        end = verts[(edgeIndex + 1) % n] + normal * offset;
        return true;
    }

    /// <summary>Thêm cung tâm <paramref name="center"/> từ <paramref name="from"/> tới <paramref name="to"/> (quét ngắn nhất), xấp xỉ bằng các đỉnh.</summary>
    private static void AppendFilletArc(List<Vec2> dest, Vec2 center, Vec2 from, Vec2 to, double radius)
    {
        if (radius < MinEdgeLen) { dest.Add(from); dest.Add(to); return; }   // bán kính suy biến → chỉ 2 đỉnh
        var c0 = Math.Atan2(from.Y - center.Y, from.X - center.X);
        var c1 = Math.Atan2(to.Y - center.Y, to.X - center.X) - c0;
        while (c1 > Math.PI) c1 -= 2 * Math.PI;              // quét NGẮN NHẤT
        while (c1 < -Math.PI) c1 += 2 * Math.PI;
        dest.Add(from);
        const int nSoDinh = 6;
        for (int i = 1; i < nSoDinh; i++)
        {
            var goc = c0 + c1 * (i / (double)nSoDinh);
            dest.Add(new Vec2(center.X + Math.Cos(goc) * radius, center.Y + Math.Sin(goc) * radius));
        }
        dest.Add(to);
    }

    /// <summary>Đẩy cạnh #i theo pháp tuyến trái — trả về điểm gốc đã dời và hướng đơn vị của cạnh.</summary>
    private static bool TryOffsetEdgeLine(IReadOnlyList<Vec2> verts, int edgeIndex, double offset, out Vec2 origin, out Vec2 dir)
    {
        origin = default; dir = default;
        int n = verts.Count;
        var p = verts[edgeIndex];
        var d = verts[(edgeIndex + 1) % n] - p;
        if (d.Length < MinEdgeLen) return false;
        dir = d.Normalized();
        var normal = dir.Perp();
        origin = p + normal * offset;
        return true;
    }

    private static Vec2 EdgeLeftNormal(IReadOnlyList<Vec2> verts, int edgeIndex)
    {
        int n = verts.Count;
        var d = verts[(edgeIndex + 1) % n] - verts[edgeIndex];
        d = d.Normalized();
        return d.Perp();
    }

    /// <summary>Intersection of two infinite lines. False if effectively parallel (|cross| &lt; 1e-12).</summary>
    private static bool TryInfiniteLineIntersection(Vec2 p1, Vec2 d1, Vec2 p2, Vec2 d2, out Vec2 ip)
    {
        ip = default;
        double cross = Vec2.Cross(d1, d2);
        // The 1e-12 test is made on the cross product of the given directions, so it equals a sine
        // only when unit vectors are passed in.
        if (Math.Abs(cross) < 1e-12) return false;
        double tv = Vec2.Cross(p2 - p1, d2) / cross;
        ip = p1 + d1 * tv;
        return true;
    }

    private static (int index, double dist) NearestSegment(CadPolyline pl, Vec2 point)
    {
        int bestIdx = 0;
        double best = double.MaxValue;
        for (int i = 0; i < pl.Vertices.Count - 1; i++)
        {
            double d = CadLine.PointToSegmentDistance(point, pl.Vertices[i], pl.Vertices[i + 1]);
            if (d < best) { best = d; bestIdx = i; }
        }
        if (pl.IsClosed && pl.Vertices.Count > 2)
        {
            int last = pl.Vertices.Count - 1;
            double d = CadLine.PointToSegmentDistance(point, pl.Vertices[last], pl.Vertices[0]);
            if (d < best) { best = d; bestIdx = last; }
        }
        return (bestIdx, best);
    }

    private static double PolylineEdgeDistance(Vec2 point, CadPolyline pl)
        => NearestSegment(pl, point).dist;

    /// <summary>Shoelace: &gt;0 = CCW (ruột trái), &lt;0 = CW.</summary>
    private static double SignedArea(IReadOnlyList<Vec2> verts)
    {
        double a = 0;
        for (int i = 0; i < verts.Count; i++)
        {
            int j = (i + 1) % verts.Count;
            // Shoelace sum; halving gives the signed area, positive for counter-clockwise order.
            a += verts[i].X * verts[j].Y - verts[j].X * verts[i].Y;
        }
        return a * 0.5;
    }

    /// <summary>Điểm nằm trong đa giác (ray casting), không phụ thuộc chiều đi của các đỉnh.</summary>
    internal static bool PointInPolygon(Vec2 p, IReadOnlyList<Vec2> verts)
    {
        if (verts.Count < 3) return false;
        bool inside = false;
        for (int i = 0, j = verts.Count - 1; i < verts.Count; j = i++)
        {
            var vi = verts[i]; var vj = verts[j];
            // Adding double.Epsilon to the denominator avoids dividing by zero; horizontal edges
            // never reach it because of the straddle test.
            if ((vi.Y > p.Y) != (vj.Y > p.Y) && p.X < (vj.X - vi.X) * (p.Y - vi.Y) / (vj.Y - vi.Y + double.Epsilon) + vi.X)
                inside = !inside;
        }
        return inside;
    }
}

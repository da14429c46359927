using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Polyline 2D: chuỗi đoạn thẳng / cung — lưu <b>bulge</b> thay vì decompose thành nhiều
/// DXF LINE/ARC; <b>vertex-width</b> theo [StartWidths]/[EndWidths], mỗi cặp theo đoạn
/// <c>i→i+1</c>, mặc định [Width] khi rỗng; <b>đóng</b> [IsClosed] +
/// <i>optional per-segment [LinetypeGen]</i>.
/// </summary>
public sealed class CadPolyline : Entity
{
    /// <summary>Đỉnh Polyline (WCS).</summary>
    public List<Vec2> Vertices { get; set; } = new();

    /// <summary>
    /// Bulge per vertex — bulge[i] cho đoạn <c>i→i+1</c>; thiếu ⇒ 0 (thẳng), nối dài qua [SetBulgeAt].
    /// </summary>
    public List<double> Bulges { get; set; } = new();

    /// <summary>Vertex-width đầu mỗi đoạn (GC 40/41/43): rỗng ⇒ dùng [Width].</summary>
    public List<double> StartWidths { get; set; } = new();
    /// <summary>
    /// Per-segment end widths, paired by index with StartWidths; when both lists are empty, every
    /// segment falls back to Width.
    /// </summary>
    public List<double> EndWidths { get; set; } = new();

    /// <summary>Đóng.</summary>
    public bool IsClosed { get; set; }

    /// <summary>
    /// Mặc định khi không ghi vertex-width — bề rộng nét chung (vertex-width ghi đè).
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// «linetype per-segment» theo [LinetypeGen] — chỉ <b>metadata</b> giữ ổn định DXF cũ,
    /// không tái lập exploded line-by-line.
    /// </summary>
    public bool LinetypeGen { get; set; }

    /// <summary>Bulge index <c>i</c> hoặc <c>0</c> nếu ngoài phạm vi (straight).</summary>
    public double BulgeAt(int index)
    {
        if (index < 0 || index >= Bulges.Count)
            return 0;

        return Bulges[index];
    }

    /// <summary>
    /// Negative indices are ignored. Setting an index past the end pads the gap with 0 (straight)
    /// so earlier segments stay straight.
    /// </summary>
    public void SetBulgeAt(int index, double bulge)
    {
        if (index < 0) return;
        while (Bulges.Count <= index) Bulges.Add(0);
        Bulges[index] = bulge;
    }

    /// <summary>True khi có bulging non-straight — không plain polyline.</summary>
    public bool HasArcs => Bulges.Any(b => !BulgeArc.IsStraight(b));

    /// <summary>Vertex-width đã ghi (StartWidths hoặc EndWidths không rỗng).</summary>
    public bool CoBeRongTungDoan() => StartWidths.Count > 0 || EndWidths.Count > 0;

    /// <summary>Mặc định [Width] khi đoạn <paramref name="index"/> chưa vertex-width.</summary>
    public (double Dau, double Cuoi) WidthAt(int index)
    {
        // With no vertex-width recorded at all, Width applies to every segment, whatever the
        // index.
        if (!CoBeRongTungDoan())
            return (Width, Width);

        // An index that is out of range in either list falls back to Width for that end only.
        double dau = index >= 0 && index < StartWidths.Count ? StartWidths[index] : Width;
        double cuoi = index >= 0 && index < EndWidths.Count ? EndWidths[index] : Width;
        return (dau, cuoi);
    }

    /// <summary>Số đoạn <b>span</b> — kể cả đoạn đóng khi có.</summary>
    public int SegmentCount
    {
        get
        {
            int n = Vertices.Count;
            if (n < 2) return 0;
            // An open polyline with n vertices has n-1 spans. For example, 4 vertices give 3
            // spans.
            if (!IsClosed) return n - 1;

            // Closed 2-vertex có closing edge hữu hiệu chỉ khi bulge[1] non-straight.
            if (n == 2 && BulgeArc.IsStraight(BulgeAt(1))) return 1;

            // A closed polyline with 3 or more vertices adds the closing edge, so 4 vertices give
            // 4 spans.
            return n;
        }
    }

    /// <summary>
    /// Lists are padded with Width, not 0, so segments that are created implicitly keep the
    /// polyline's current default width.
    /// </summary>
    public void SetWidthAt(int index, double dau, double cuoi)
    {
        if (index < 0) return;
        while (StartWidths.Count <= index) StartWidths.Add(Width);
        while (EndWidths.Count <= index) EndWidths.Add(Width);
        StartWidths[index] = dau;
        EndWidths[index] = cuoi;
    }

    /// <summary>
    /// Bề rộng theo từng đoạn (start,end). Polyline không vertex-width ⇒ [Width]
    /// mặc định, đồng dạng mọi đoạn.
    /// </summary>
    public List<(double Dau, double Cuoi)> WidthsPerSegment()
    {
        // Length = SegmentCount — closed 2-vertex bulge 0 chỉ tính một đoạn.
        var ws = new List<(double, double)>(SegmentCount);
        for (int i = 0; i < SegmentCount; i++) ws.Add(WidthAt(i));
        return ws;
    }

    /// <summary>Bề rộng tại <paramref name="t"/> ∈ [0,1] trên đoạn <paramref name="index"/> (linear).</summary>
    public double WidthAtParam(int index, double t)
    {
        var (dau, cuoi) = WidthAt(index);
        // The parameter t is clamped, so values outside [0,1] return the end widths. For example,
        // with widths (2,4), t=0.25 gives 2.5, and t=1.5 gives 4.
        return dau + ((cuoi - dau) * Math.Clamp(t, 0, 1));
    }

    /// <summary>
    /// Ghi bề rộng từ [WidthsPerSegment]. Chuỗi đồng cấp ⇒ Width thuần, vertex-width rỗng —
    /// giữ hiển thị giống Width cũ lẫn không xen vertex-width vô dụng.
    /// </summary>
    public void ApplyWidths(IReadOnlyList<(double Dau, double Cuoi)> ws)
    {
        if (ws.Count == 0)
        {
            StartWidths = new List<double>();
            EndWidths = new List<double>();
            return;
        }

        // If every start and end width matches the first one within 1e-12, the list collapses into
        // Width and the per-segment lists are cleared.
        double dong = ws[0].Dau;
        if (ws.All(w => GanBang(w.Dau, dong) && GanBang(w.Cuoi, dong)))
        {
            Width = dong;
            StartWidths = new List<double>();
            EndWidths = new List<double>();
            return;
        }

        StartWidths = ws.Select(w => w.Dau).ToList();
        EndWidths = ws.Select(w => w.Cuoi).ToList();
    }

    /// <summary>
    /// This uses an absolute tolerance of 1e-12, so widths that are very close but not identical
    /// still count as uniform.
    /// </summary>
    internal static bool GanBang(double a, double b) => Math.Abs(a - b) <= 1e-12;

    /// <summary>
    /// Đảo chiều: đảo thứ tự đỉnh, bulge đổi dấu, bề rộng đầu/cuối hoán đổi theo đoạn.
    /// Vertex-width rỗng — giữ [Width]; Bulges rỗng — giữ rỗng.
    /// </summary>
    public void DaoChieu()
    {
        int count = Vertices.Count;
        if (count < 2) return;

        bool hasBulge = Bulges.Count > 0;
        // Arrays are sized to the vertex count rather than the span count, so an open polyline's
        // trailing slot is kept as a placeholder.
        var bulges = new double[count];
        if (hasBulge)
            for (int i = 0; i < count; i++) bulges[i] = BulgeAt(i);

        bool haveW = CoBeRongTungDoan();
        var ow = new (double Dau, double Cuoi)[count];
        if (haveW)
            for (int i = 0; i < count; i++) ow[i] = WidthAt(i);

        Vertices.Reverse();

        // Slots at or beyond the span count have no segment after the reversal, and they are
        // filled with 0.
        int spans = IsClosed ? count : count - 1;

        if (haveW)
        {
            var sw = new List<double>(count);
            var ew = new List<double>(count);
            for (int r = 0; r < count; r++)
            {
                double dong;
                double dao;
                if (r >= spans)
                {
                    dao = 0;
                    dong = 0;
                }
                else
                {
                    // New segment r came from old segment count-2-r, and the double modulo wraps
                    // that into range. For example, with count=4 closed, r=3 maps to index 3, the
                    // closing edge. Old start and end are swapped.
                    int i = ((count - 2 - r) % count + count) % count;
                    (dao, dong) = ow[i];
                }

                ew.Add(dao);
                sw.Add(dong);
            }

            StartWidths = sw;
            EndWidths = ew;
        }

        if (hasBulge)
        {
            var bs = new List<double>(count);
            for (int r = 0; r < count; r++)
            {
                if (r >= spans)
                {
                    bs.Add(0);
                    continue;
                }

                int i = ((count - 2 - r) % count + count) % count;
                // Reversing travel direction flips the arc's turn side, so the bulge changes sign.
                bs.Add(-bulges[i]);
            }

            Bulges = bs;
        }
    }

    /// <summary>
    /// Segment <c>i → i+1</c> với <see cref="Bulges" /> theo số phần tử
    /// [Vertices]; closed thêm cạnh ngược gần cuối iff ≥3 vertex hoặc 2 vertex cần closing
    /// non-straight — 2-vertex bulge 0 chỉ một đoạn hình học mở.
    /// </summary>
    public IEnumerable<(Vec2 Dau, Vec2 Cuoi, double Bulge)> Segments()
    {
        // This yields one segment per consecutive vertex pair, using a missing bulge as straight.
        for (int i = 0; i < Vertices.Count - 1; i++)
            yield return (Vertices[i], Vertices[i + 1], BulgeAt(i));

        // A closed 2-vertex polyline with a straight closing bulge would retrace the same line, so
        // no closing segment is yielded. This matches SegmentCount.
        if (IsClosed
            && (Vertices.Count > 2
                || (Vertices.Count == 2 && !BulgeArc.IsStraight(BulgeAt(1)))))
        {
            var n = Vertices.Count;
            yield return (Vertices[n - 1], Vertices[0], BulgeAt(Vertices.Count - 1));
        }
    }

    /// <summary>Đỉnh đầu + điểm cuối mọi đoạn + điểm mẫu trên cung để preview/wire dựng đường mịn.</summary>
    public List<Vec2> Flatten()
    {
        var pts = new List<Vec2>();
        if (Vertices.Count == 0) return pts;

        // The first vertex is added once. After that, each segment contributes only its end point,
        // or its arc samples, so shared vertices are not duplicated.
        pts.Add(Vertices[0]);
        foreach (var (dau, cuoi, bulge) in Segments())
        {
            if (BulgeArc.IsStraight(bulge))
                pts.Add(cuoi);
            else
                pts.AddRange(BulgeArc.Sample(dau, cuoi, bulge, 8));
        }

        return pts;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var v in Vertices)
            yield return v;
        foreach (var (dau, cuoi, bulge) in Segments())
            yield return BulgeArc.MidPoint(dau, cuoi, bulge);
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        // Khớp [Flatten]/[WidthAt] dãy khoảng đoạn; cung từng đoạn cộng nửa bề rộng mỗi cung.
        static double Hop(double w) => double.IsFinite(w) && w > 0 ? w : 0;

        int i = 0;
        foreach (var (dau, cuoi, bulge) in Segments())
        {
            // The index i counts yielded segments, so widths line up with Segments(), including
            // the closing edge.
            var (wDau, wCuoi) = WidthAt(i);
            i++;
            // The tolerance is widened by half of the larger end width, so picking anywhere on a
            // wide stroke hits.
            double dung = tol + (Math.Max(Hop(wDau), Hop(wCuoi)) * 0.5);

            if (BulgeArc.IsStraight(bulge))
            {
                if (CadLine.PointToSegmentDistance(world, dau, cuoi) <= dung)
                    return true;
                continue;
            }

            // Xấp xỉ cung bằng các dây → test từng dây.
            var poly = BulgeArc.Sample(dau, cuoi, bulge, 8);
            var a = dau;
            foreach (var b in poly)
            {
                if (CadLine.PointToSegmentDistance(world, a, b) <= dung)
                    return true;
                a = b;
            }
        }

        return false;
    }

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        min = default;
        max = default;
        // An empty polyline has no bounds. The out values stay default.
        if (Vertices.Count == 0) return false;

        min = new Vec2(double.MaxValue, double.MaxValue);
        max = new Vec2(double.MinValue, double.MinValue);

        foreach (var (dau, cuoi, bulge) in Segments())
            BulgeArc.ExpandBounds(dau, cuoi, bulge, ref min, ref max);

        // Vertex đơn — segment rỗng (Vertices.Count==1).
        if (Vertices.Count == 1)
        {
            min = Vertices[0];
            max = Vertices[0];
            return true;
        }

        // Mở rộng theo nửa bề rộng: ngoài đường tâm tới mép nét (cả đỉnh vertex-width).
        foreach (var dg in DaiDaTuyen.Manh(this))
        {
            foreach (var p in dg)
            {
                min = new Vec2(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y));
                max = new Vec2(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y));
            }
        }

        return true;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        // This is the signed area scale of the map. A negative value means the map mirrors.
        double unit = AreaFactor(map);
        bool mirror = unit < 0;

        for (int i = 0; i < Vertices.Count; i++)
            Vertices[i] = map(Vertices[i]);

        // Widths scale linearly, so they use the square root of the area factor. For example, a 2x
        // uniform scale has area factor 4, so widths double. Changes within 1e-12 of 1 are
        // skipped.
        double absUnit = Math.Sqrt(Math.Abs(unit));
        if (double.IsFinite(absUnit) && absUnit > 0 && Math.Abs(absUnit - 1) > 1e-12)
        {
            // Biên song song đoạn thẳng ⇒ mọi bề rộng đổi bằng đúng tỷ lệ chu vi
            // (abs của area factor).
            Width *= absUnit;
            for (int i = 0; i < StartWidths.Count; i++) StartWidths[i] *= absUnit;
            for (int i = 0; i < EndWidths.Count; i++) EndWidths[i] *= absUnit;
        }

        // Mirroring reverses the orientation, so each arc must bulge to the opposite side to keep
        // its shape.
        if (mirror)
            for (int i = 0; i < Bulges.Count; i++) Bulges[i] = -Bulges[i];
    }

    private static double AreaFactor(Func<Vec2, Vec2> map)
    {
        var u = new Vec2(0, 0);
        var v = new Vec2(1, 0);
        var w = new Vec2(0, 1);

        // A unit square is mapped, and its cross-product ratio gives the signed determinant for
        // affine maps.
        double baseCross = Vec2.Cross(v - u, w - u);
        var mu = map(u);
        double mappedCross = Vec2.Cross(map(v) - mu, map(w) - mu);

        return mappedCross / baseCross;
    }

    /// <summary>Nút = <b>một</b> đỉnh == endpoint ([MoveGrip] ⇒ từng đỉnh).</summary>
    public override IReadOnlyList<Grip> GetGrips()
    {
        var grips = new List<Grip>();
        for (int i = 0; i < Vertices.Count; i++)
            grips.Add(new Grip(Id, i, Vertices[i], GripKind.Endpoint));

        return grips;
    }

    /// <summary>Đặt đỉnh <paramref name="index" />.</summary>
    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index >= 0 && index < Vertices.Count)
            Vertices[index] = newWorld;
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        var flat = Flatten();
        for (int i = 0; i < flat.Count - 1; i++)
            if (Drafting.RectSelection.SegmentIntersectsRect(flat[i], flat[i + 1], min, max))
                return true;

        // Vertex-width lồi có thể bọc hộp mà không vắt ngang biên đường tâm — dùng cả ngoại biên.
        foreach (var dg in DaiDaTuyen.Manh(this))
        {
            int k = dg.Count;
            for (int i = 0; i < k; i++)
                if (Drafting.RectSelection.SegmentIntersectsRect(dg[i], dg[(i + 1) % k], min, max))
                    return true;

            // If no outline edge crosses the box, a box lying wholly inside a wide stroke is
            // detected by testing one corner.
            if (TrongDaGiac(dg, min))
                return true;
        }

        return false;
    }

    public override bool ContainedInRect(Vec2 min, Vec2 max)
    {
        // Window cần CẢ mọi đoạn trong hộp VÀ mọi mép nét vertex-width.
        var flat = Flatten();
        // An empty polyline is never window-selected.
        if (flat.Count == 0)
            return false;

        for (int i = 0; i < flat.Count - 1; i++)
            if (!Drafting.RectSelection.SegmentContainedInRect(flat[i], flat[i + 1], min, max))
                return false;

        foreach (var dg in DaiDaTuyen.Manh(this))
        foreach (var p in dg)
            if (!Drafting.RectSelection.PointInRect(p, min, max))
                return false;

        return true;
    }

    private static bool TrongDaGiac(IReadOnlyList<Vec2> dg, Vec2 p)
    {
        bool inside = false;
        int n = dg.Count;
        // This is an even-odd ray cast. The two edge endpoints straddling p.Y keep the division
        // away from zero.
        for (int a = 0, b = n - 1; a < n; b = a++)
        {
            if ((dg[a].Y > p.Y) != (dg[b].Y > p.Y) &&
                p.X < (((dg[b].X - dg[a].X) * (p.Y - dg[a].Y)) / (dg[b].Y - dg[a].Y)) + dg[a].X)
                inside = !inside;
        }

        return inside;
    }

    /// <summary>
    /// Sao chép hình học Polyline — vertex, bulge, vertex-width, cờ; phần chung qua
    /// <see cref="Entity.ApplyGeometryFrom" />.
    /// </summary>
    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is not CadPolyline p)
            return;

        // The lists are copied, so later edits to the source do not change this entity.
        Vertices = p.Vertices.ToList();
        Bulges = p.Bulges.ToList();
        StartWidths = p.StartWidths.ToList();
        EndWidths = p.EndWidths.ToList();
        IsClosed = p.IsClosed;
        Width = p.Width;
        LinetypeGen = p.LinetypeGen;
    }

    protected override Entity CloneCore()
    {
        return new CadPolyline
        {
            Id = Guid.NewGuid(),
            IsClosed = IsClosed,
            Width = Width,
            LinetypeGen = LinetypeGen,
            Vertices = [.. Vertices],
            Bulges = [.. Bulges],
            StartWidths = [.. StartWidths],
            EndWidths = [.. EndWidths],
        };
    }
}

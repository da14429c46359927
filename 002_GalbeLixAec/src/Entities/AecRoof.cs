using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Mái dốc 1 mái / mái phẳng áp lên tầng hiện tại. Biên bao XY là đa giác
/// ĐÓNG; biên mép mái = biên bao đẩy ra ngoài OverhangMm. Lá mái dốc theo
/// độ dốc (%) một hướng; cao độ mép thấp nhất = EaveHeightMm so với tầng.
/// Con số tính được: diện tích, chu vi mép mái, thể tích BT.
/// </summary>
public sealed class AecRoof : Entity
{
    // Mặc định khởi tạo.
    public const double DefaultThicknessMm = 150;
    public const double DefaultOverhangMm = 600;

    /// <summary>Biên bao XY: đỉnh đa giác ĐÓNG của biên mái (mm world).</summary>
    public List<Vec2> Boundary { get; set; } = new();

    /// <summary>Độ dốc (%). 0 = mái phẳng.</summary>
    public double SlopePercent { get; set; } = 30;

    /// <summary>Hướng dốc (độ, 0=+X, 90=+Y): từ mép CAO → mép THẤP.</summary>
    public double SlopeDirectionDeg { get; set; } = 0;

    /// <summary>Cao độ mép thấp so với cao độ tầng (mm).</summary>
    public double EaveHeightMm { get; set; } = 3000;

    /// <summary>Dày tấm mái (mm).</summary>
    public double ThicknessMm { get; set; } = DefaultThicknessMm;

    /// <summary>
    /// Chìa mái ra ngoài biên bao ở mọi mép (mm), đo theo phương ngang.
    /// </summary>
    public double OverhangMm { get; set; } = DefaultOverhangMm;

    /// <summary>Mác bê tông mái (vd "M25").</summary>
    public string ConcreteGrade { get; set; } = "";

    /// <summary>
    /// Vector đơn vị hướng dốc = (cos θ, sin θ) với θ=SlopeDirectionDeg.
    /// </summary>
    [JsonIgnore]
    public Vec2 SlopeDirection
    {
        get
        {
            // SlopeDirectionDeg is in degrees; Math.Cos and Math.Sin expect radians.
            var a = SlopeDirectionDeg * System.Math.PI / 180.0;
            return new Vec2(System.Math.Cos(a), System.Math.Sin(a));
        }
    }

    /// <summary>tan(dốc) = độ dốc % / 100.</summary>
    [JsonIgnore]
    public double SlopeRatio => SlopePercent / 100.0;

    /// <summary>Diện tích mặt bằng theo biên mép mái (mm², công thức shoelace) = |signedArea|.</summary>
    [JsonIgnore]
    public double PlanAreaMm2 => Boundary.Count >= 3 ? System.Math.Abs(SignedArea(GetEaveBoundary())) : 0.0;

    /// <summary>Diện tích mặt mái = PlanArea / cos(θ) = PlanArea·sqrt(1+tan²θ).</summary>
    [JsonIgnore]
    public double SurfaceAreaMm2 => PlanAreaMm2 * System.Math.Sqrt(1 + SlopeRatio * SlopeRatio);

    /// <summary>Thể tích BT = SurfaceArea × dày (m³, 1e9 mm³/m³).</summary>
    [JsonIgnore]
    public double ConcreteVolumeM3 => SurfaceAreaMm2 * System.Math.Max(0, ThicknessMm) / 1e9;

    /// <summary>Chu vi mép mái (mm) = tổng độ dài các cạnh biên mép mái.</summary>
    [JsonIgnore]
    public double EaveLengthMm
    {
        get
        {
            var v = GetEaveBoundary();
            if (v.Count < 3) return 0;

            var s = 0.0;
            // The modulo wraps the last vertex back to the first, closing the ring.
            for (var i = 0; i < v.Count; i++)
                s += Vec2.Distance(v[i], v[(i + 1) % v.Count]);
            return s;
        }
    }

    /// <summary>
    /// Biên mép mái: biên bao đẩy ra OverhangMm (nối góc miter); cạnh bị lật
    /// ngược khi đẩy thì bỏ đi và đẩy lại.
    /// </summary>
    public IReadOnlyList<Vec2> GetEaveBoundary()
    {
        // With no usable overhang this returns the Boundary list itself rather than a copy.
        // GetSnapPoints and HitTest rely on that shared reference, via ReferenceEquals, to skip a
        // duplicate pass.
        if (Boundary.Count < 3 || OverhangMm <= 1e-9) return Boundary;
        IReadOnlyList<Vec2> mangDa = Boundary;
        var mang = DayRaMiter(mangDa);
        // The pass count is bounded by the vertex count. Each pass also shrinks the ring by two,
        // so the loop cannot run forever.
        for (var vong = 0; vong < Boundary.Count; vong++)
        {
            // An edge whose offset copy points against the original has collapsed under the
            // offset. This typically happens to a short edge between two convex corners.
            var canhLau = ChiSoCanhLatNguoc(mangDa, mang);
            if (canhLau < 0) break;
            // Both endpoints of the collapsed edge are dropped, so each pass removes two vertices.
            // The shorter ring is then offset again from scratch.
            var ngan = new List<Vec2>(mangDa.Count - 2);
            for (var c = 0; c < mangDa.Count; c++)
                if (c != canhLau && c != (canhLau + 1) % mangDa.Count)
                    ngan.Add(mangDa[c]);
            // If fewer than 3 vertices would remain, the last offset ring is kept, even if it
            // still has a flipped edge.
            if (ngan.Count < 3) break;
            mangDa = ngan;
            mang = DayRaMiter(mangDa);
        }
        return mang;
    }

    /// <summary>Đẩy đa giác ra ngoài OverhangMm, góc nối miter (hệ số miter giới hạn bởi cos ≥ 0.25).</summary>
    private List<Vec2> DayRaMiter(IReadOnlyList<Vec2> vong)
    {
        var n = vong.Count;
        // Winding decides which side is outside. For a counter-clockwise ring the right-hand
        // normal (y, -x) points outward; for clockwise it is the left-hand one.
        var ccw = SignedArea(vong) > 0;
        var ra = new List<Vec2>(n);
        for (var i = 0; i < n; i++)
        {
            var p0 = vong[(i - 1 + n) % n];
            var p1 = vong[i];
            var p2 = vong[(i + 1) % n];
            var eIn = p1 - p0;
            var eOut = p2 - p1;
            var li = eIn.Length;
            var lo = eOut.Length;
            // A zero-length edge gives no direction, so the vertex is kept where it is.
            if (li < 1e-9 || lo < 1e-9) { ra.Add(p1); continue; }
            eIn *= 1 / li;
            eOut *= 1 / lo;
            var nIn = ccw ? new Vec2(eIn.Y, -eIn.X) : new Vec2(-eIn.Y, eIn.X);
            var nOut = ccw ? new Vec2(eOut.Y, -eOut.X) : new Vec2(-eOut.Y, eOut.X);
            var nen = nIn + nOut;
            var ln = nen.Length;
            // The edges fold back 180° here, so the normals cancel. The point is pushed along the
            // incoming edge's normal only.
            if (ln < 1e-9) { ra.Add(p1 + nIn * OverhangMm); continue; }
            nen *= 1 / ln;
            var ccu = Vec2.Dot(nen, nIn);
            // The miter offset is OverhangMm divided by the cosine of the half-angle between the
            // two edge normals. At a 90° corner cos = 0.7071, so 600 / 0.7071 ≈ 848.5 mm along the
            // bisector. Clamping the cosine at 0.25 caps a sharp spike at 4 × OverhangMm.
            ra.Add(p1 + nen * (OverhangMm / System.Math.Max(ccu, 0.25)));
        }
        return ra;
    }

    /// <summary>Chỉ số cạnh đầu tiên bị lật hướng sau khi đẩy ra; -1 nếu không có.</summary>
    private static int ChiSoCanhLatNguoc(IReadOnlyList<Vec2> goc, IReadOnlyList<Vec2> mep)
    {
        var n = goc.Count;
        for (var i = 0; i < n; i++)
        {
            var nen = goc[(i + 1) % n] - goc[i];
            if (nen.Length < 1e-9) continue;
            if (Vec2.Dot(mep[(i + 1) % n] - mep[i], nen) < -1e-9) return i;
        }
        return -1;
    }

    /// <summary>Khung bao hình chữ nhật chứa biên mép mái.</summary>
    public (Vec2 Min, Vec2 Max) EaveBounds()
    {
        var v = GetEaveBoundary();
        if (v.Count == 0) return (Vec2.Zero, Vec2.Zero);
        return (new Vec2(v.Min(p => p.X), v.Min(p => p.Y)),
                new Vec2(v.Max(p => p.X), v.Max(p => p.Y)));
    }

    /// <summary>Cao độ offset mặt trên mái tại điểm world theo độ dốc.</summary>
    public double TopOffsetAt(Vec2 point)
    {
        // The slope runs from high to low, so "up" is the opposite vector. Height grows with
        // distance uphill from the lowest eave vertex. Example: at 30%, a point 4000 mm uphill
        // gives 3000 + 0.3 × 4000 = 4200 mm.
        var up = -SlopeDirection;
        return EaveHeightMm + SlopeRatio * (Vec2.Dot(point, up) - LowestSlopeCoordinate(up));
    }

    public double TopElevationAt(double levelElevationMm, Vec2 point) =>
        levelElevationMm + TopOffsetAt(point);

    public double BottomElevationAt(double levelElevationMm, Vec2 point) =>
        TopElevationAt(levelElevationMm, point) - System.Math.Max(0, ThicknessMm);

    /// <summary>Cao độ offset cao nhất của mặt mái (đỉnh mái).</summary>
    [JsonIgnore]
    public double RidgeOffsetMm
    {
        get
        {
            var v = GetEaveBoundary();
            return v.Count == 0 ? EaveHeightMm : v.Max(TopOffsetAt);
        }
    }

    /// <summary>Khung bao mái theo biên mép mái + cao độ đáy/đỉnh.</summary>
    public (Vec2 Min, Vec2 Max, double BottomElevationMm, double TopElevationMm) GetRoofBox(double levelElevationMm)
    {
        var (min, max) = EaveBounds();
        // The box bottom is taken at the lowest edge (EaveHeightMm) minus the thickness. A
        // negative thickness counts as 0.
        var bottom = levelElevationMm + EaveHeightMm - System.Math.Max(0, ThicknessMm);
        var top = levelElevationMm + RidgeOffsetMm;
        return (min, max, bottom, top);
    }

    private double LowestSlopeCoordinate(Vec2 up)
    {
        var v = GetEaveBoundary();
        if (v.Count == 0) return 0;
        var m = double.MaxValue;
        foreach (var p in v)
        {
            var s = Vec2.Dot(p, up);
            if (s < m) m = s;
        }
        return m;
    }

    private static double SignedArea(IReadOnlyList<Vec2> poly)
    {
        var sum = 0.0;
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2.0;
    }

    /// <summary>
    /// This is the average of the raw Boundary vertices, not the area centroid of the eave outline.
    /// </summary>
    private Vec2 Centroid => TrongTam(Boundary);

    private static Vec2 TrongTam(IReadOnlyList<Vec2> pts)
    {
        if (pts.Count == 0) return Vec2.Zero;
        var sx = 0.0; var sy = 0.0;
        foreach (var p in pts) { sx += p.X; sy += p.Y; }
        return new Vec2(sx / pts.Count, sy / pts.Count);
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var p in Boundary) yield return p;
        // Đỉnh biên mép mái nếu khác biên bao gốc.
        var eave = GetEaveBoundary();
        if (!ReferenceEquals(eave, Boundary))
            foreach (var p in eave) yield return p;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        if (ChamVaoBao(Boundary, world, tol)) return true;
        var eave = GetEaveBoundary();
        return !ReferenceEquals(eave, Boundary) && ChamVaoBao(eave, world, tol);
    }

    private static bool ChamVaoBao(IReadOnlyList<Vec2> bao, Vec2 world, double tol)
    {
        for (var i = 0; i < bao.Count; i++)
        {
            var a = bao[i];
            var b = bao[(i + 1) % bao.Count];
            if (CadLine.PointToSegmentDistance(world, a, b) <= tol) return true;
        }
        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (var i = 0; i < Boundary.Count; i++) Boundary[i] = map(Boundary[i]);
    }

    /// <summary>
    /// The clone gets a fresh Id and its own copy of Boundary, so editing one roof never moves the
    /// other.
    /// </summary>
    protected override Entity CloneCore() => new AecRoof
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Boundary = Boundary.ToList(),
        SlopePercent = SlopePercent,
        EaveHeightMm = EaveHeightMm,
        SlopeDirectionDeg = SlopeDirectionDeg,
        ThicknessMm = ThicknessMm,
        OverhangMm = OverhangMm,
        ConcreteGrade = ConcreteGrade
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source that is not a roof is ignored entirely, including the base geometry.
        if (source is not AecRoof r) return;
        base.ApplyGeometryFrom(source);
        Boundary = r.Boundary.ToList();
        SlopePercent = r.SlopePercent;
        EaveHeightMm = r.EaveHeightMm;
        SlopeDirectionDeg = r.SlopeDirectionDeg;
        ThicknessMm = r.ThicknessMm;
        OverhangMm = r.OverhangMm;
        ConcreteGrade = r.ConcreteGrade;
    }

    public override IReadOnlyList<Grip> GetGrips()
    {
        var list = new List<Grip>(Boundary.Count + 1);
        for (var i = 0; i < Boundary.Count; i++)
            list.Add(new Grip(Id, i, Boundary[i], GripKind.Vertex));
        if (Boundary.Count > 0)
            list.Add(new Grip(Id, Boundary.Count, Centroid, GripKind.Move));
        return list;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index >= 0 && index < Boundary.Count)
        {
            Boundary[index] = newWorld;
            return;
        }
        if (index == Boundary.Count && Boundary.Count > 0)
        {
            // Moving the grip translates every vertex so the vertex average lands on newWorld.
            var cur = Centroid;
            var delta = newWorld - cur;
            for (var i = 0; i < Boundary.Count; i++) Boundary[i] += delta;
        }
    }

    /// <summary>
    /// Đường gợi ý hướng dốc: từ trọng tâm biên mép mái tới trung điểm mỗi
    /// cạnh, chỉ giữ các đoạn nằm trong biên mép mái. Mái phẳng → không có.
    /// </summary>
    public IEnumerable<(Vec2 MidMm, Vec2 Outward)> GetRidgeHints()
    {
        // A flat roof has no slope direction to show, so no hints are produced.
        if (Boundary.Count < 3 || System.Math.Abs(SlopePercent) < 1e-6) yield break;
        var vong = GetEaveBoundary();
        var tam = TrongTam(vong);
        for (var i = 0; i < vong.Count; i++)
        {
            var b = vong[i];
            var d = vong[(i + 1) % vong.Count];
            var mid = new Vec2((b.X + d.X) / 2, (b.Y + d.Y) / 2);
            foreach (var giai in CatTheoBao(vong, tam, mid))
                yield return giai;
        }
    }

    /// <summary>
    /// Cắt đoạn P→Q theo đa giác bao: tìm các giao điểm với cạnh bao, rồi
    /// gộp các đoạn con liên tiếp có trung điểm nằm trong bao → yield.
    /// </summary>
    private static IEnumerable<(Vec2 A, Vec2 B)> CatTheoBao(
        IReadOnlyList<Vec2> bao, Vec2 p, Vec2 q)
    {
        var v = q - p;
        if (v.Length < 1e-9) yield break;
        // 0 and 1 are always kept as cut parameters, so the pieces always cover the whole of P→Q.
        var moc = new List<double> { 0.0, 1.0 };
        for (var i = 0; i < bao.Count; i++)
        {
            var a = bao[i];
            var e = bao[(i + 1) % bao.Count] - a;
            var cross = Vec2.Cross(v, e);
            if (System.Math.Abs(cross) < 1e-12) continue;
            var t = Vec2.Cross(a - p, e) / cross;
            var u = Vec2.Cross(a - p, v) / cross;
            // t must be strictly inside (0, 1) to add a new cut. The edge parameter u allows a
            // small tolerance so hits at polygon corners are not missed.
            if (t > 1e-9 && t < 1.0 - 1e-9 && u > -1e-9 && u < 1.0 + 1e-9)
                moc.Add(t);
        }
        moc.Sort();
        (double a0, double a1)? cur = null;
        var curEnd = 0.0;
        for (var k = 0; k + 1 < moc.Count; k++)
        {
            var t0 = moc[k]; var t1 = moc[k + 1];
            // Coincident cuts would give a zero-length piece, so they are skipped.
            if (t1 - t0 < 1e-9) continue;
            // Between two consecutive cuts the segment is entirely inside or entirely outside.
            // Testing one midpoint decides the whole piece.
            if (!TrongBao(bao, p + v * ((t0 + t1) / 2))) continue;
            if (cur is null) { cur = (t0, t1); curEnd = t1; continue; }
            // Pieces that touch are merged, so a run of inside pieces comes out as one segment.
            if (t0 - curEnd < 1e-9) { curEnd = t1; continue; }
            yield return Lay(p, q, v, cur.Value.a0, curEnd);
            cur = (t0, t1); curEnd = t1;
        }
        if (cur is not null) yield return Lay(p, q, v, cur.Value.a0, curEnd);
    }

    /// <summary>
    /// When the run spans the whole segment, the exact P and Q are returned, avoiding rounding from
    /// p + v × t.
    /// </summary>
    private static (Vec2 A, Vec2 B) Lay(Vec2 p, Vec2 q, Vec2 v,
        double t0, double t1)
        => t0 < 1e-9 && t1 > 1.0 - 1e-9
            ? (p, q)
            : (p + v * t0, p + v * t1);

    /// <summary>Ray-cast: điểm có nằm trong đa giác hay không.</summary>
    private static bool TrongBao(IReadOnlyList<Vec2> bao, Vec2 p)
    {
        var trong = false;
        for (int i = 0, j = bao.Count - 1; i < bao.Count; j = i++)
        {
            var a = bao[i]; var b = bao[j];
            // The half-open test (one endpoint above, the other not) counts a vertex on the ray
            // only once. It also guarantees b.Y != a.Y before dividing.
            if ((a.Y > p.Y) != (b.Y > p.Y) &&
                p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                trong = !trong;
        }
        return trong;
    }
}

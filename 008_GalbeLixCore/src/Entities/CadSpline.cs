using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Spline: theo đỉnh điều khiển (NURBS: bậc, nút, trọng số) hoặc đi qua các điểm khớp
/// (Hermite bậc ba, nút theo <see cref="KieuNut"/>, tiếp tuyến đầu/cuối tuỳ chọn).
/// <see cref="ControlPoints"/> giữ đỉnh điều khiển hoặc điểm khớp tuỳ <see cref="Kieu"/>.
/// </summary>
public sealed class CadSpline : Entity
{
    public KieuSpline Kieu { get; set; }
    public List<Vec2> ControlPoints { get; set; } = new();
    public int Degree { get; set; } = 3;
    /// <summary>Vector nút; rỗng hoặc sai số lượng thì dùng nút đều (kẹp hai đầu khi hở).</summary>
    public List<double> Knots { get; set; } = new();
    /// <summary>Trọng số theo đỉnh; rỗng hoặc sai số lượng = không hữu tỉ.</summary>
    public List<double> Weights { get; set; } = new();
    public bool IsClosed { get; set; }
    public NutSpline KieuNut { get; set; }
    public Vec2? TiepTuyenDau { get; set; }
    public Vec2? TiepTuyenCuoi { get; set; }
    /// <summary>Dung sai khớp điểm (ghi ra tệp); 0 = đi đúng qua điểm.</summary>
    public double SaiSoKhop { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool LaNurbs => Kieu == KieuSpline.DinhDieuKhien;

    /// <summary>Số đoạn mặc định trên mỗi nhịp (SPLINESEGS).</summary>
    public const int SoDoanMacDinh = 8;

    /// <summary>Đỉnh, trọng số, nút và bậc thực dùng để tính NURBS (đóng kín thì nối vòng đỉnh đầu).</summary>
    public (List<Vec2> Ctrl, List<double> Weights, List<double> Knots, int Degree) KhaiNurbsHieuDung()
    {
        var ctrl = new List<Vec2>(ControlPoints);
        var w = Weights.Count == ControlPoints.Count ? new List<double>(Weights) : new List<double>();
        int p = Math.Clamp(Degree, 1, Math.Max(1, ctrl.Count - 1));
        if (IsClosed && ctrl.Count > p)
        {
            // Spline tuần hoàn: lặp p đỉnh đầu ở cuối, nút đều không kẹp.
            for (int i = 0; i < p; i++) ctrl.Add(ctrl[i]);
            if (w.Count > 0) for (int i = 0; i < p; i++) w.Add(w[i]);
            var deu = Enumerable.Range(0, ctrl.Count + p + 1).Select(i => (double)i).ToList();
            return (ctrl, w, deu, p);
        }
        if (Knots.Count == ctrl.Count + p + 1) return (ctrl, w, new List<double>(Knots), p);
        var knots = new List<double>();
        int n = ctrl.Count;
        for (int i = 0; i <= p; i++) knots.Add(0);
        for (int i = 1; i < n - p; i++) knots.Add(i);
        for (int i = 0; i <= p; i++) knots.Add(Math.Max(1, n - p));
        return (ctrl, w, knots, p);
    }

    /// <summary>Điểm mẫu dọc đường cong, <paramref name="soDoanMoiNhip"/> đoạn trên mỗi nhịp; đường kín không lặp điểm đầu.</summary>
    public List<Vec2> SamplePoints(int soDoanMoiNhip = SoDoanMacDinh)
    {
        if (soDoanMoiNhip < 1) soDoanMoiNhip = 1;
        if (ControlPoints.Count < 2) return new List<Vec2>(ControlPoints);
        return LaNurbs ? MauNurbs(soDoanMoiNhip) : MauQuaDiem(soDoanMoiNhip);
    }

    private List<Vec2> MauNurbs(int k)
    {
        var (ctrl, w, knots, p) = KhaiNurbsHieuDung();
        double a = knots[p], b = knots[ctrl.Count];
        int nhip = Math.Max(1, ctrl.Count - p);
        int tong = nhip * k;
        var pts = new List<Vec2>(tong + 1);
        int cuoi = IsClosed ? tong - 1 : tong;
        for (int i = 0; i <= cuoi; i++)
            pts.Add(DeBoor(ctrl, w, knots, p, a + (b - a) * i / tong));
        return pts;
    }

    private static Vec2 DeBoor(List<Vec2> ctrl, List<double> w, List<double> knots, int p, double u)
    {
        int n = ctrl.Count;
        int s = p;
        while (s < n - 1 && u >= knots[s + 1]) s++;
        var d = new (double X, double Y, double W)[p + 1];
        for (int j = 0; j <= p; j++)
        {
            var c = ctrl[s - p + j];
            double wj = w.Count == n ? w[s - p + j] : 1.0;
            d[j] = (c.X * wj, c.Y * wj, wj);
        }
        for (int r = 1; r <= p; r++)
            for (int j = p; j >= r; j--)
            {
                int i = s - p + j;
                double den = knots[i + p - r + 1] - knots[i];
                double al = den == 0 ? 0 : (u - knots[i]) / den;
                d[j] = ((1 - al) * d[j - 1].X + al * d[j].X, (1 - al) * d[j - 1].Y + al * d[j].Y, (1 - al) * d[j - 1].W + al * d[j].W);
            }
        var e = d[p];
        return e.W == 0 ? new Vec2(e.X, e.Y) : new Vec2(e.X / e.W, e.Y / e.W);
    }

    /// <summary>Hermite bậc ba đi qua từng điểm khớp; đạo hàm trong lấy theo sai phân có trọng số nút.</summary>
    private List<Vec2> MauQuaDiem(int k)
    {
        var p = ControlPoints;
        int n = p.Count;
        bool kin = IsClosed && n > 2;
        int soNhip = kin ? n : n - 1;
        Vec2 P(int i) => p[((i % n) + n) % n];
        double Buoc(int i)
        {
            double l = Vec2.Distance(P(i), P(i + 1));
            double h = KieuNut switch { NutSpline.DeuNhau => 1.0, NutSpline.CanBacHai => Math.Sqrt(l), _ => l };
            return h > 1e-12 ? h : 1e-12;
        }
        Vec2 DaoHam(int i)
        {
            if (!kin && i == 0)
                return TiepTuyenDau is { } t0 && t0.Length > 1e-12 ? t0.Normalized() * (Vec2.Distance(P(0), P(1)) / Buoc(0)) : (P(1) - P(0)) / Buoc(0);
            if (!kin && i == n - 1)
                return TiepTuyenCuoi is { } t1 && t1.Length > 1e-12 ? t1.Normalized() * (Vec2.Distance(P(n - 2), P(n - 1)) / Buoc(n - 2)) : (P(n - 1) - P(n - 2)) / Buoc(n - 2);
            double h0 = Buoc(i - 1), h1 = Buoc(i);
            var d0 = (P(i) - P(i - 1)) / h0;
            var d1 = (P(i + 1) - P(i)) / h1;
            return (d0 * h1 + d1 * h0) / (h0 + h1);
        }
        var pts = new List<Vec2>(soNhip * k + 1);
        for (int i = 0; i < soNhip; i++)
        {
            double h = Buoc(i);
            Vec2 a = P(i), b = P(i + 1), ma = DaoHam(i % n) * h, mb = DaoHam((i + 1) % n) * h;
            for (int j = 0; j < k; j++)
            {
                double t = (double)j / k, t2 = t * t, t3 = t2 * t;
                pts.Add(a * (2 * t3 - 3 * t2 + 1) + ma * (t3 - 2 * t2 + t) + b * (-2 * t3 + 3 * t2) + mb * (t3 - t2));
            }
        }
        if (!kin) pts.Add(P(n - 1));
        return pts;
    }

    private IEnumerable<(Vec2 A, Vec2 B)> Doan()
    {
        var m = SamplePoints();
        for (int i = 0; i + 1 < m.Count; i++) yield return (m[i], m[i + 1]);
        if (IsClosed && m.Count > 2) yield return (m[^1], m[0]);
    }

    public override IEnumerable<Vec2> GetSnapPoints() => ControlPoints;

    public override bool HitTest(Vec2 world, double tol)
        => Doan().Any(d => CadLine.PointToSegmentDistance(world, d.A, d.B) <= tol);

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        var m = SamplePoints();
        min = max = default;
        if (m.Count == 0) return false;
        min = new Vec2(m.Min(p => p.X), m.Min(p => p.Y));
        max = new Vec2(m.Max(p => p.X), m.Max(p => p.Y));
        return true;
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
        => Doan().Any(d => RectSelection.SegmentIntersectsRect(d.A, d.B, min, max));

    public override bool ContainedInRect(Vec2 min, Vec2 max)
        => TryGetBounds(out var a, out var b) && a.X >= min.X && b.X <= max.X && a.Y >= min.Y && b.Y <= max.Y;

    /// <summary>Ánh xạ điểm; tiếp tuyến đầu/cuối là hướng nên ánh xạ như véc-tơ tại điểm đầu/cuối.</summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        if (ControlPoints.Count > 0)
        {
            Vec2 dau = ControlPoints[0], cuoi = ControlPoints[^1];
            if (TiepTuyenDau is { } t0) TiepTuyenDau = (map(dau + t0) - map(dau)).Normalized();
            if (TiepTuyenCuoi is { } t1) TiepTuyenCuoi = (map(cuoi + t1) - map(cuoi)).Normalized();
        }
        ControlPoints = ControlPoints.Select(map).ToList();
    }

    public override IReadOnlyList<Grip> GetGrips()
        => ControlPoints.Select((p, i) => new Grip(Id, i, p, GripKind.Vertex)).ToList();

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index >= 0 && index < ControlPoints.Count) ControlPoints[index] = newWorld;
    }

    /// <summary>Chép toàn bộ hình dạng spline (danh sách được sao riêng).</summary>
    public void ChepHinhTu(CadSpline s)
    {
        Kieu = s.Kieu;
        ControlPoints = new List<Vec2>(s.ControlPoints);
        Degree = s.Degree;
        Knots = new List<double>(s.Knots);
        Weights = new List<double>(s.Weights);
        IsClosed = s.IsClosed;
        KieuNut = s.KieuNut;
        TiepTuyenDau = s.TiepTuyenDau;
        TiepTuyenCuoi = s.TiepTuyenCuoi;
        SaiSoKhop = s.SaiSoKhop;
    }

    protected override Entity CloneCore()
    {
        var c = new CadSpline();
        c.ChepHinhTu(this);
        return c;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadSpline s) ChepHinhTu(s);
    }
}

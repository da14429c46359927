using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Plan-view railing along a polyline. The base height can rise or fall linearly with distance
/// along the path, so length and area use the true sloped length, not the plan length.
/// </summary>
public sealed class AecRailing : Entity
{
    public const double DefaultThicknessMm = 60.0;
    public List<Vec2> Path { get; set; } = new();

    /// <summary>Chiều cao lan can (mm), tính từ chân lan can.</summary>
    public double HeightMm { get; set; } = 1100.0;

    /// <summary>Độ cao chân tại đỉnh đầu polyline (mm), so với tầng hiện tại. Phần đường dẫn phía sau tăng/giảm từ giá trị này theo <see cref="BaseRiseMm"/>.</summary>
    public double BaseOffsetMm { get; set; }

    /// <summary>Tổng chênh độ cao chân từ đỉnh đầu polyline đến đỉnh cuối. Khác 0 thì nội suy tuyến tính theo độ dài dọc polyline (lan can dốc). Mặc định 0 = lan can ngang.</summary>
    public double BaseRiseMm { get; set; }

    /// <summary>Độ dày lan can (theo phương ngang vuông góc với polyline) trên mặt bằng.</summary>
    public double ThicknessMm { get; set; } = DefaultThicknessMm;

    /// <summary>Tổng độ dài đi dọc polyline trên mặt bằng (không tính thẳng đứng), mm.</summary>
    [JsonIgnore]
    public double PathLength
    {
        get
        {
            double s = 0;
            // Sums the plan distance between consecutive vertices. Fewer than two vertices gives
            // 0.
            for (int i = 0; i < Path.Count - 1; i++) s += Vec2.Distance(Path[i], Path[i + 1]);
            return s;
        }
    }

    /// <summary>Chênh độ cao chân có thay đổi dọc theo polyline (lan can dốc).</summary>
    [JsonIgnore] public bool IsSloped => Math.Abs(BaseRiseMm) > 1e-9;

    /// <summary>Chiều dài thanh tay vịn thật (nghiêng dọc dốc): sqrt(PathLength² + BaseRiseMm²). Bằng PathLength nếu ngang.</summary>
    [JsonIgnore]
    public double RailLengthMm
    {
        get
        {
            double L = PathLength;
            // An empty or single-point path has no rail, even when BaseRiseMm is non-zero, so the
            // rise is never reported as a length.
            if (L <= 0) return 0;
            if (!IsSloped) return L;
            // Treats the whole path as one straight incline. Example: 3000 mm run with 400 mm rise
            // gives sqrt(3000² + 400²) ≈ 3026.5 mm.
            return Math.Sqrt(L * L + BaseRiseMm * BaseRiseMm);
        }
    }

    [JsonIgnore] public double RailLengthM => RailLengthMm / 1000.0;

    /// <summary>Diện tích tấm chắn (panel): chiều dài theo dốc thật nhân chiều cao lan can. Dùng để bóc khối lượng kính/panel cho lan can dốc.</summary>
    [JsonIgnore] public double PanelAreaMm2 => RailLengthMm * Math.Max(0.0, HeightMm);

    /// <summary>Độ dốc chân tính bằng %: chênh cao chân so với tổng chiều dài chạy trên mặt bằng (0 nếu chưa có polyline).</summary>
    [JsonIgnore]
    public double SlopePercent
    {
        get
        {
            double L = PathLength;
            // The sign of BaseRiseMm is kept, so a railing that falls toward the last vertex gives
            // a negative percentage. Example: -300 over 6000 gives -5%.
            return L > 1e-9 ? BaseRiseMm / L * 100.0 : 0.0;
        }
    }

    /// <summary>Độ cao chân tại đỉnh cuối polyline (mm), so với tầng hiện tại.</summary>
    [JsonIgnore] public double EndBaseOffsetMm => BaseOffsetMm + BaseRiseMm;

    /// <summary>Độ cao chân nội suy tuyến tính theo độ dài dọc polyline tại điểm cách đầu polyline <paramref name="distanceMm"/> (mm). Kẹp trong [0, PathLength].</summary>
    public double BaseOffsetAt(double distanceMm)
    {
        double L = PathLength;
        // A zero-length path has no slope to interpolate, so every distance returns the start
        // base.
        if (L < 1e-9) return BaseOffsetMm;
        // Distances before the start or past the end clamp to the end heights instead of
        // extrapolating.
        double t = Math.Clamp(distanceMm / L, 0, 1);
        return BaseOffsetMm + BaseRiseMm * t;
    }

    /// <summary>Độ cao chân (mm, so với tầng) tại đỉnh polyline <paramref name="index"/>; chỉ số được kẹp trong phạm vi polyline.</summary>
    public double BaseOffsetAtVertex(int index)
    {
        if (Path.Count == 0) return BaseOffsetMm;
        index = Math.Clamp(index, 0, Path.Count - 1);
        double d = 0;
        // Distance is the plan length walked up to this vertex, so the height matches BaseOffsetAt
        // for the same point.
        for (int i = 0; i < index; i++) d += Vec2.Distance(Path[i], Path[i + 1]);
        return BaseOffsetAt(d);
    }

    /// <summary>Độ cao chân tuyệt đối (mm = cao độ tầng + chân) tại đỉnh polyline <paramref name="index"/>.</summary>
    public double BaseElevationAtVertex(double levelElevationMm, int index)
        => levelElevationMm + BaseOffsetAtVertex(index);

    /// <summary>Độ cao đỉnh lan can (mm) tại đỉnh <paramref name="index"/>.</summary>
    public double TopElevationAtVertex(double levelElevationMm, int index)
        => BaseElevationAtVertex(levelElevationMm, index) + Math.Max(0.0, HeightMm);

    /// <summary>Từng hộp 3D (chân/đỉnh theo nội suy tuyến tính giữa hai đỉnh liên tiếp) phủ từng đoạn lan can — dùng cho lan can dốc.</summary>
    public IEnumerable<(Vec2 Min, Vec2 Max, double ZBottomMm, double ZTopMm)> GetSegmentBoxes(double levelElevationMm)
    {
        // Segment heights come from the vertex heights, so each box spans the lower base to the
        // higher top of its own segment only.
        if (Path.Count < 2) yield break;
        // The 1e-6 floor keeps a zero or negative thickness from producing inverted boxes.
        double half = Math.Max(ThicknessMm, 1e-6) / 2.0;
        for (int i = 0; i < Path.Count - 1; i++)
        {
            Vec2 p0 = Path[i], p1 = Path[i + 1];
            // Zero-length segments are skipped but the loop continues, so later vertices still get
            // their own boxes.
            if (Vec2.Distance(p0, p1) < 1e-9) continue;
            double b0 = BaseElevationAtVertex(levelElevationMm, i);
            double b1 = BaseElevationAtVertex(levelElevationMm, i + 1);
            var mn = new Vec2(Math.Min(p0.X, p1.X) - half, Math.Min(p0.Y, p1.Y) - half);
            var mx = new Vec2(Math.Max(p0.X, p1.X) + half, Math.Max(p0.Y, p1.Y) + half);
            yield return (mn, mx, Math.Min(b0, b1), Math.Max(b0, b1) + Math.Max(0.0, HeightMm));
        }
    }

    /// <summary>Cạnh hiển thị trên mặt bằng của lan can: hai cạnh song song hai bên mỗi đoạn polyline.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetFaceLines()
    {
        // A zero thickness would draw both faces on the centre line, so no face lines are produced
        // at all.
        if (Path.Count < 2 || ThicknessMm <= 1e-9) yield break;
        double half = ThicknessMm / 2.0;
        for (int i = 0; i < Path.Count - 1; i++)
        {
            Vec2 a = Path[i], b = Path[i + 1];
            Vec2 d = b - a;
            if (d.Length < 1e-9) continue;
            // Offsets are per segment with no mitring, so at a bend the faces of neighbouring
            // segments overlap or leave a gap.
            Vec2 perp = d.Perp().Normalized() * half;
            yield return (a + perp, b + perp);
            yield return (a - perp, b - perp);
        }
    }

    public override IEnumerable<Vec2> GetSnapPoints() => Path;

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        min = default;
        max = default;
        if (Path.Count == 0) return false;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        void Include(Vec2 p)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        foreach (var p in Path) Include(p);
        // Face lines widen the bounds by half the thickness, while HitTest below only looks at the
        // centre line.
        foreach (var (a, b) in GetFaceLines()) { Include(a); Include(b); }
        min = new Vec2(minX, minY);
        max = new Vec2(maxX, maxY);
        return true;
    }

    // Bắt chọn theo đường tâm polyline trên mặt bằng; hộp giới hạn (TryGetBounds) phủ cả độ dày lan can.
    public override bool HitTest(Vec2 world, double tol)
    {
        for (int i = 0; i < Path.Count - 1; i++)
            if (CadLine.PointToSegmentDistance(world, Path[i], Path[i + 1]) <= tol) return true;
        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (int i = 0; i < Path.Count; i++) Path[i] = map(Path[i]);
    }

    protected override Entity CloneCore() => new AecRailing
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Path = Path.ToList(),
        HeightMm = HeightMm,
        BaseOffsetMm = BaseOffsetMm,
        BaseRiseMm = BaseRiseMm,
        ThicknessMm = ThicknessMm,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecRailing o) return;
        base.ApplyGeometryFrom(source);
        Path = o.Path.ToList();
        HeightMm = o.HeightMm;
        BaseOffsetMm = o.BaseOffsetMm;
        BaseRiseMm = o.BaseRiseMm;
        ThicknessMm = o.ThicknessMm;
    }

    /// <summary>Các điểm đặt trụ đỡ: đầu mút polyline và rải đều cách nhau tối đa <paramref name="spacingMm"/> dọc theo đường chạy. Không trả điểm nào nếu polyline chưa đủ hai đỉnh hoặc <paramref name="spacingMm"/> &lt;= 0.</summary>
    public IEnumerable<Vec2> GetPostPoints(double spacingMm = 1000.0)
    {
        if (Path.Count < 2 || spacingMm <= 1e-6) yield break;
        yield return Path[0];
        // carry is the distance already walked since the last post when the current segment
        // starts, so spacing continues across bends.
        double carry = 0; // khoảng từ trụ cuối cùng đến đầu đoạn hiện tại
        for (int i = 0; i < Path.Count - 1; i++)
        {
            Vec2 a = Path[i], b = Path[i + 1];
            double len = Vec2.Distance(a, b);
            if (len < 1e-9) continue;
            Vec2 dir = (b - a) * (1.0 / len);
            double remaining = spacingMm - carry;
            // The 1e-6 margin stops a post from landing on the segment end, where it would
            // duplicate the next vertex or the final end post.
            while (remaining < len - 1e-6)
            {
                yield return a + dir * remaining;
                remaining += spacingMm;
            }
            // remaining - spacingMm is the position of the last post on this segment, or -carry
            // when there was none, so carry becomes the distance from that post to the end of the
            // segment.
            carry = len - (remaining - spacingMm);
            if (carry < 0) carry = 0;
        }
        // The end post is always added, so the last gap can be shorter than spacingMm. Example:
        // 2500 mm at 1000 spacing gives posts at 0, 1000, 2000 and 2500.
        yield return Path[^1];
    }
}

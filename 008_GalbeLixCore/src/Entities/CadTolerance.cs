using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Dung sai hình học chung (GD&amp;T feature control frame) — nhãn khung dung sai độc lập.
/// Nội dung là xâu thuần dạng "THANH_PHAN|Dung sai|Mốc1|Mốc2|Mốc3" (vách ngăn '|');
/// <see cref="DisplayContent"/> chèn khoảng trắng quanh vách để hiển thị.
/// </summary>
public sealed class CadTolerance : Entity
{
    /// <summary>Chiều cao chữ mặc định (mm).</summary>
    public const double DefaultTextHeightMm = 250;
    /// <summary>Hệ số ước lượng độ rộng mỗi ký tự (so với chiều cao chữ).</summary>
    public const double CharWidthFactor = 0.65;
    /// <summary>Đệm quanh chữ trong khung (so với chiều cao chữ).</summary>
    public const double PaddingFactor = 0.4;

    /// <summary>Góc dưới-trái khung (WCS, mm).</summary>
    public Vec2 Position { get; set; }
    /// <summary>Xâu dung sai thuần (vách ngăn '|').</summary>
    public string Content { get; set; } = "";
    /// <summary>Chiều cao chữ (mm).</summary>
    public double TextHeight { get; set; } = DefaultTextHeightMm;

    /// <summary>Xâu hiển thị: chèn khoảng trắng quanh '|' ("A|B" → "A | B").</summary>
    public string DisplayContent
        => string.IsNullOrEmpty(Content) ? "" : Content.Replace("|", " | ", StringComparison.Ordinal);

    /// <summary>Bề rộng khung ước lượng (mm) theo độ dài hiển thị.</summary>
    public double FrameWidth
    {
        get
        {
            // An empty content still gets a one-character frame, so the frame never collapses to
            // just its padding and stays pickable.
            int n = Math.Max(1, DisplayContent.Length);
            double pad = TextHeight * PaddingFactor;
            // Example: content "A|B" displays as "A | B" (5 chars); at height 250 the width is
            // 5*250*0.65 + 2*100 = 1012.5 mm.
            return n * TextHeight * CharWidthFactor + 2 * pad;
        }
    }
    /// <summary>Chiều cao khung (mm).</summary>
    public double FrameHeight
    {
        get
        {
            double pad = TextHeight * PaddingFactor;
            // At the default height 250 the padding is 100 per side, so the frame is 450 mm tall.
            return TextHeight + 2 * pad;
        }
    }
    /// <summary>Góc dưới-trái khung (phẳng).</summary>
    public Vec2 FrameMin => Position;
    /// <summary>Góc trên-phải khung (phẳng).</summary>
    public Vec2 FrameMax => new(Position.X + FrameWidth, Position.Y + FrameHeight);
    /// <summary>Vị trí khởi điểm chữ (góc dưới-trái chữ, mm, phẳng) — do chiều cao chữ & đệm suy ra.</summary>
    public Vec2 TextPosition => new(Position.X + TextHeight * PaddingFactor, Position.Y + TextHeight * PaddingFactor);

    /// <summary>Điểm neo: 4 góc khung (khởi điểm, góc đối diện, 2 góc còn lại).</summary>
    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Position;
        yield return FrameMax;
        // Lower-right corner; the frame is axis-aligned, so the other two corners mix X and Y from
        // the first two.
        yield return new Vec2(FrameMax.X, Position.Y);
        yield return new Vec2(Position.X, FrameMax.Y);
    }

    /// <summary>Hit-test cho cả vùng chữ + khung: điểm nằm trong khung hiển thị nới rộng thêm tol.</summary>
    public override bool HitTest(Vec2 world, double tol)
    {
        Vec2 min = FrameMin, max = FrameMax;
        // A negative tolerance is treated as zero so the hit box never shrinks below the drawn
        // frame.
        double t = Math.Max(0.0, tol);
        return world.X >= min.X - t && world.X <= max.X + t
            && world.Y >= min.Y - t && world.Y <= max.Y + t;
    }

    /// <summary>Biến đổi: ánh xạ khởi điểm. Kích thước chữ & nội dung bất biến.</summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        // Only the anchor corner is mapped, so rotation or scaling moves the frame but never turns
        // or resizes it.
        Position = map(Position);
    }

    /// <summary>Một grip: khởi điểm khung (0) — kéo tịnh tiến cả khung.</summary>
    public override IReadOnlyList<Grip> GetGrips()
        => new[] { new Grip(Id, 0, Position, GripKind.Endpoint) };

    /// <summary>Sửa grip khởi điểm khung → khung tịnh tiến đến đó.</summary>
    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0) Position = newWorld;
    }

    /// <summary>Giao/nằm gọn khung với khối chữ nhật (mm).</summary>
    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        Vec2 mn = FrameMin, mx = FrameMax;
        // Touching edges count as intersecting because the comparisons are strict.
        return !(mx.X < min.X || mn.X > max.X || mx.Y < min.Y || mn.Y > max.Y);
    }

    /// <summary>Khung nằm trọn trong khối chữ nhật (mm).</summary>
    public override bool ContainedInRect(Vec2 min, Vec2 max)
    {
        Vec2 mn = FrameMin, mx = FrameMax;
        return mn.X >= min.X && mn.Y >= min.Y && mx.X <= max.X && mx.Y <= max.Y;
    }

    /// <summary>
    /// The clone gets a fresh Id so it never collides with the source in the document.
    /// </summary>
    protected override Entity CloneCore() => new CadTolerance
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Position = Position,
        Content = Content,
        TextHeight = TextHeight,
    };

    /// <summary>Copy geometry dung sai từ <paramref name="source"/>.</summary>
    public override void ApplyGeometryFrom(Entity source)
    {
        // The base copy runs first; for a non-tolerance source only the base part is applied.
        base.ApplyGeometryFrom(source);
        if (source is not CadTolerance t) return;
        Position = t.Position; Content = t.Content; TextHeight = t.TextHeight;
    }
}

using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Mảng chữ nhật liên kết (ARRAY liên kết, MINSERT): giữ các vật nguồn ở ô đầu, số hàng/cột và
/// khoảng cách hàng (theo Y) / cột (theo X); các bản trong mảng dựng lại mỗi lần từ nguồn.
/// </summary>
public sealed class CadArray : Entity
{
    public List<Entity> SourceEntities { get; set; } = new();
    public int Rows { get; set; } = 1;
    public int Cols { get; set; } = 1;
    public double RowSpacing { get; set; }
    public double ColSpacing { get; set; }

    /// <summary>Mọi bản của mảng (kể cả ô đầu), mỗi bản là một bản sao nguồn dời tới ô của nó.</summary>
    public IEnumerable<Entity> Members()
    {
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Cols; c++)
            {
                var d = new Vec2(c * ColSpacing, r * RowSpacing);
                foreach (var s in SourceEntities)
                {
                    var ban = s.CloneEntity();
                    if (d != Vec2.Zero) ban.Transform(p => p + d);
                    yield return ban;
                }
            }
    }

    public override IEnumerable<Vec2> GetSnapPoints() => Members().SelectMany(m => m.GetSnapPoints());

    public override bool HitTest(Vec2 world, double tol) => Members().Any(m => m.HitTest(world, tol));

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        min = max = default;
        bool co = false;
        foreach (var m in Members())
        {
            if (m.IsUnbounded || !m.TryGetBounds(out var a, out var b)) continue;
            if (!co) { min = a; max = b; co = true; continue; }
            min = new Vec2(Math.Min(min.X, a.X), Math.Min(min.Y, a.Y));
            max = new Vec2(Math.Max(max.X, b.X), Math.Max(max.Y, b.Y));
        }
        return co;
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max) => Members().Any(m => m.IntersectsRect(min, max));

    /// <summary>
    /// Nguồn đi theo phép biến đổi; khoảng cách hàng/cột đổi theo độ dài ảnh của hai véc-tơ bước
    /// (mảng không lưu góc trục, nên phép xoay chỉ đưa nguồn đi).
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        var o = SourceEntities.SelectMany(s => s.GetSnapPoints()).FirstOrDefault();
        var goc = map(o);
        double cot = (map(o + new Vec2(ColSpacing, 0)) - goc).Length;
        double hang = (map(o + new Vec2(0, RowSpacing)) - goc).Length;
        ColSpacing = Math.Sign(ColSpacing) * cot;
        RowSpacing = Math.Sign(RowSpacing) * hang;
        foreach (var s in SourceEntities) s.Transform(map);
    }

    protected override Entity CloneCore() => new CadArray
    {
        SourceEntities = CloneSet(SourceEntities),
        Rows = Rows, Cols = Cols, RowSpacing = RowSpacing, ColSpacing = ColSpacing,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadArray a)
        {
            SourceEntities = CloneSet(a.SourceEntities, e => e.Id);
            Rows = a.Rows; Cols = a.Cols; RowSpacing = a.RowSpacing; ColSpacing = a.ColSpacing;
        }
    }
}

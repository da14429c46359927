using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Đường tròn: tâm + bán kính.</summary>
public sealed class CadCircle : Entity
{
    public Vec2 Center { get; set; }
    public double Radius { get; set; }

    private IEnumerable<Vec2> Quadrants()
    {
        yield return Center + new Vec2(Radius, 0);
        yield return Center + new Vec2(0, Radius);
        yield return Center - new Vec2(Radius, 0);
        yield return Center - new Vec2(0, Radius);
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Center;
        foreach (var q in Quadrants()) yield return q;
    }

    public override bool HitTest(Vec2 world, double tol)
        => Math.Abs(Vec2.Distance(world, Center) - Radius) <= tol;

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        var r = Math.Abs(Radius);
        min = Center - new Vec2(r, r);
        max = Center + new Vec2(r, r);
        return true;
    }

    /// <summary>Đường tròn cắt khung khi khung chạm đường tròn và không nằm trọn bên trong nó.</summary>
    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        var gan = new Vec2(Math.Clamp(Center.X, min.X, max.X), Math.Clamp(Center.Y, min.Y, max.Y));
        if (Vec2.Distance(gan, Center) > Radius) return false;
        double xa = Math.Max(Math.Abs(min.X - Center.X), Math.Abs(max.X - Center.X));
        double ya = Math.Max(Math.Abs(min.Y - Center.Y), Math.Abs(max.Y - Center.Y));
        return xa * xa + ya * ya >= Radius * Radius;
    }

    /// <summary>
    /// Tâm đi theo phép biến đổi; bán kính đo lại từ ảnh của một điểm trên đường tròn
    /// (dời / xoay / đối xứng giữ bán kính, co giãn đều nhân bán kính).
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        var onCircle = Center + new Vec2(Radius, 0);
        Center = map(Center);
        Radius = Vec2.Distance(Center, map(onCircle));
    }

    // Tâm dời cả đường tròn; bốn điểm phần tư đổi bán kính.
    public override IReadOnlyList<Grip> GetGrips()
    {
        var grips = new List<Grip> { new(Id, 0, Center, GripKind.Center) };
        int i = 1;
        foreach (var q in Quadrants()) grips.Add(new Grip(Id, i++, q, GripKind.Normal));
        return grips;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0) Center = newWorld;
        else if (index is >= 1 and <= 4) Radius = Vec2.Distance(Center, newWorld);
    }

    protected override Entity CloneCore() => new CadCircle { Center = Center, Radius = Radius };

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadCircle c)
        {
            Center = c.Center;
            Radius = c.Radius;
        }
    }
}

/*
 * A wall-hosted window, 1400 high by default with its sill at 900, so its head sits at 2300. It
 * binds to its host wall through the base class and exposes a single centre grip. In plan it draws
 * the usual three-line window symbol: one line on each face of the wall and one on the wall axis.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

public sealed class AecWindow : AecHostedOpening
{
    public AecWindow()
    {
        HeightMm = 1400;
        SillMm = 900;
    }

    public override void ResolveGeometry(AecWall wall) => BindToWall(wall);

    public override IReadOnlyList<Grip> GetGrips() =>
        [new Grip(Id, 0, Center, GripKind.Center)];

    protected override Entity CloneCore() => new AecWindow
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        HostWallId = HostWallId, Parameter = Parameter, Width = Width,
        HeightMm = HeightMm, SillMm = SillMm, StyleName = StyleName, Tag = Tag
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // The copy is skipped unless the source is also a window, so applying a door's or
        // opening's geometry leaves this entity unchanged.
        if (source is not AecWindow w) return;
        base.ApplyGeometryFrom(source);
        HostWallId = w.HostWallId;
        Parameter = w.Parameter;
        Width = w.Width;
        HeightMm = w.HeightMm;
        SillMm = w.SillMm;
        StyleName = w.StyleName;
        Tag = w.Tag;
        Center = w.Center;
        Dir = w.Dir;
        Normal = w.Normal;
    }

    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments(AecWall wall)
    {
        BindToWall(wall);
        // For example, Center (0,0), Dir (1,0), Normal (0,1), Width 1200 and Thickness 200 give
        // lines at y = 100, y = -100 and y = 0, each running from x = -600 to x = 600.
        var a = Center - Dir * (Width / 2);
        var b = Center + Dir * (Width / 2);
        var n = Normal * (wall.Thickness / 2);
        yield return (a + n, b + n);
        yield return (a - n, b - n);
        yield return (a, b);
    }
}

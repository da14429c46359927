/*
 * A plain wall opening with no door leaf, 900 wide and 2200 high by default with its sill at floor
 * level. It binds to its host wall like the other openings and draws in plan only as two jamb
 * lines across the wall thickness. ApplyGeometryFrom copies the cached Center, Dir and Normal too,
 * so the target is placed correctly even before it is rebound.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>Lỗ trống trên tường không chọn dạng cửa — mặc định 900×2200.</summary>
public sealed class AecOpening : AecHostedOpening
{
    public AecOpening()
    {
        HeightMm = 2200;
        SillMm = 0;
    }

    public override void ResolveGeometry(AecWall wall) => BindToWall(wall);

    protected override Entity CloneCore() => new AecOpening
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        HostWallId = HostWallId, Parameter = Parameter, Width = Width,
        HeightMm = HeightMm, SillMm = SillMm, StyleName = StyleName, Tag = Tag
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecOpening o) return;
        base.ApplyGeometryFrom(source);
        HostWallId = o.HostWallId;
        Parameter = o.Parameter;
        Width = o.Width;
        HeightMm = o.HeightMm;
        SillMm = o.SillMm;
        StyleName = o.StyleName;
        Tag = o.Tag;
        Center = o.Center;
        Dir = o.Dir;
        Normal = o.Normal;
    }

    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanJambSegments(AecWall wall)
    {
        // Hai mép đối diện cửa (bề ngang lỗ), trên mép vuông góc với trục tường.
        BindToWall(wall);
        // Each jamb spans the full wall thickness across the wall axis. For example, Center (0,0),
        // Dir (1,0), Normal (0,1), Width 900 and Thickness 200 give (-450,-100)-(-450,100) and
        // (450,-100)-(450,100).
        double halfW = Width / 2;
        double halfT = wall.Thickness / 2;
        var edgeL = Center - Dir * halfW;
        var edgeR = Center + Dir * halfW;
        var n = Normal * halfT;
        yield return (edgeL - n, edgeL + n);
        yield return (edgeR - n, edgeR + n);
    }
}

/*
 * Models a ceiling as an outer polygon with polygon openings, hung below a structural soffit by a
 * drop distance. Its elevations are not stored; they are computed from a soffit elevation the
 * caller passes in. Area, centroid and point tests go through AecSlab's polygon helpers. Grips,
 * MoveGrip and Transform all walk Boundary first and then each opening's vertices in list order,
 * so grip indices depend on that shared ordering.
 */
using System.Text.Json.Serialization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Trần độc lập. Vật liệu hạ trần nằm dưới mốc cao độ kết cấu;
/// không sửa tấm sàn.
/// </summary>
public sealed class AecCeiling : Entity
{
    public const double DefaultThicknessMm = 12.0;
    public const double DefaultDropMm = 300.0;
    public const double MinThicknessMm = 1.0;

    public List<Vec2> Boundary { get; set; } = new();
    public double ThicknessMm { get; set; } = DefaultThicknessMm;
    public double DropMm { get; set; } = DefaultDropMm;
    public List<SlabOpening> Openings { get; set; } = new();
    public string StyleName { get; set; } = "Trần thạch cao";

    [JsonIgnore] public GocCaoDo DropDatum => GocCaoDo.Sofit;

    [JsonIgnore] public double GrossAreaMm2 => AecSlab.PolygonArea(Boundary);
    [JsonIgnore] public double OpeningAreaMm2
    {
        get
        {
            double total = 0;
            // An opening counts only if it has at least three vertices and its centroid lies
            // inside the boundary; other openings add nothing to the subtracted area.
            foreach (var o in Openings)
                if (o.Boundary.Count >= 3 && AecSlab.PointInPolygon(o.Centroid, Boundary))
                    total += o.AreaMm2;
            return total;
        }
    }
    /// <summary>
    /// Clamped at zero so overlapping or oversized openings cannot give a negative area, e.g. 10 m²
    /// gross minus 12 m² of openings yields 0.
    /// </summary>
    [JsonIgnore] public double AreaMm2 => Math.Max(0, GrossAreaMm2 - OpeningAreaMm2);
    [JsonIgnore] public Vec2 Centroid => AecSlab.PolygonCentroid(Boundary);

    /// <summary>
    /// A negative drop counts as zero. Example: soffit 3000 with the default 300 drop gives 2700,
    /// and TopElevationMm then gives 2712 with the default 12 thickness.
    /// </summary>
    public double SoffitElevationMm(double structureSoffitElevationMm)
        => structureSoffitElevationMm - Math.Max(0, DropMm);

    public double TopElevationMm(double structureSoffitElevationMm)
        => SoffitElevationMm(structureSoffitElevationMm) + Math.Max(0, ThicknessMm);

    /// <summary>
    /// Measured to the ceiling underside, not to the structure: floor 0, soffit 3000, drop 300
    /// gives 2700.
    /// </summary>
    public double ClearHeightMm(double floorTopElevationMm, double structureSoffitElevationMm)
        => SoffitElevationMm(structureSoffitElevationMm) - floorTopElevationMm;

    [JsonIgnore] public string DropLabel => $"trần hạ {Math.Max(0, DropMm):0}";

    public IEnumerable<(Vec2 A, Vec2 B)> GetBoundarySegments() => EdgesOf(Boundary);
    public IEnumerable<(Vec2 A, Vec2 B)> GetOpeningSegments()
    {
        foreach (var o in Openings)
            foreach (var seg in EdgesOf(o.Boundary)) yield return seg;
    }

    public bool ContainsPoint(Vec2 p)
    {
        if (!AecSlab.PointInPolygon(p, Boundary)) return false;
        foreach (var o in Openings)
            if (o.Boundary.Count >= 3 && AecSlab.PointInPolygon(p, o.Boundary)) return false;
        return true;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var p in Boundary) yield return p;
        foreach (var o in Openings)
            foreach (var p in o.Boundary) yield return p;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        foreach (var (a, b) in GetBoundarySegments())
            if (CadLine.PointToSegmentDistance(world, a, b) <= tol) return true;
        foreach (var (a, b) in GetOpeningSegments())
            if (CadLine.PointToSegmentDistance(world, a, b) <= tol) return true;
        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (int i = 0; i < Boundary.Count; i++) Boundary[i] = map(Boundary[i]);
        foreach (var o in Openings)
            for (int i = 0; i < o.Boundary.Count; i++) o.Boundary[i] = map(o.Boundary[i]);
    }

    /// <summary>
    /// The clone gets a new Id and its own boundary list and cloned openings, so editing it leaves
    /// the source's lists untouched.
    /// </summary>
    protected override Entity CloneCore() => new AecCeiling
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Boundary = Boundary.ToList(),
        ThicknessMm = ThicknessMm,
        DropMm = DropMm,
        StyleName = StyleName,
        Openings = Openings.Select(o => o.Clone()).ToList(),
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of another type is ignored entirely, including the base geometry copy.
        if (source is not AecCeiling s) return;
        base.ApplyGeometryFrom(source);
        Boundary = s.Boundary.ToList();
        ThicknessMm = s.ThicknessMm;
        DropMm = s.DropMm;
        StyleName = s.StyleName;
        Openings = s.Openings.Select(o => o.Clone()).ToList();
    }

    /// <summary>
    /// Grip layout: indices 0..n-1 are boundary vertices, n is the centroid move grip (only when
    /// the boundary is non-empty), then opening vertices follow consecutively; with n=4 and a
    /// three-vertex opening, those are 5, 6 and 7.
    /// </summary>
    public override IReadOnlyList<Grip> GetGrips()
    {
        var grips = new List<Grip>(Boundary.Count + 1 + Openings.Sum(o => o.Boundary.Count));
        for (int i = 0; i < Boundary.Count; i++)
            grips.Add(new Grip(Id, i, Boundary[i], GripKind.Vertex));
        if (Boundary.Count == 0) return grips;
        grips.Add(new Grip(Id, Boundary.Count, Centroid, GripKind.Edit));
        int index = Boundary.Count + 1;
        foreach (var opening in Openings)
            foreach (var p in opening.Boundary)
                grips.Add(new Grip(Id, index++, p, GripKind.Vertex));
        return grips;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index < 0) return;
        if (index < Boundary.Count) { Boundary[index] = newWorld; return; }
        if (Boundary.Count == 0) return;
        if (index == Boundary.Count)
        {
            // The centroid grip moves the whole ceiling, openings included, by the offset from the
            // current centroid.
            var delta = newWorld - Centroid;
            Transform(p => p + delta);
            return;
        }

        // Rebases the index onto the opening vertices: with n=4, grip 6 becomes 1, the second
        // vertex of the first opening. Indices past the last opening are ignored.
        index -= Boundary.Count + 1;
        foreach (var opening in Openings)
        {
            if (index < opening.Boundary.Count) { opening.Boundary[index] = newWorld; return; }
            index -= opening.Boundary.Count;
        }
    }

    private static IEnumerable<(Vec2 A, Vec2 B)> EdgesOf(List<Vec2> poly)
    {
        // Closes the polygon by pairing the last vertex with the first; a two-point list yields
        // the same segment twice.
        if (poly.Count < 2) yield break;
        for (int i = 0; i < poly.Count; i++)
            yield return (poly[i], poly[(i + 1) % poly.Count]);
    }
}

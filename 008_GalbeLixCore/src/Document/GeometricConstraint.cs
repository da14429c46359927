using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

public enum GeometricConstraintKind
{
    Coincident,
    Collinear,
    Concentric,
    Fix,
    Parallel,
    Perpendicular,
    Horizontal,
    Vertical,
    Tangent,
    Smooth,
    Symmetric,
    Equal,
}

/// <summary>Rang buoc hinh hoc hai ngoi, tham chieu vao entity bang Guid (khong tro object
/// truc tiep).</summary>
public sealed class GeometricConstraint
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public GeometricConstraintKind Kind { get; set; }
    public Guid FirstId { get; set; }
    /// <summary>
    /// SecondId may equal FirstId. In that case ConstraintBarLayout draws one bar for the
    /// constraint instead of two.
    /// </summary>
    public Guid SecondId { get; set; }

    public Vec2? FixedPoint { get; set; }

    /// <summary>
    /// Matches either end, so RemoveFor and TakeFor treat both ends alike.
    /// </summary>
    public bool Involves(Guid id) => FirstId == id || SecondId == id;
}

/*
 * An immutable record for a rectangle of paper space. It also holds an optional camera (a view
 * center and a scale, where a scale of 0 means none is set), a lock flag and a UCS origin and
 * angle.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Standards;

namespace GalbeLix.Core.Document;

/// <summary>
/// Viewport stub — a rectangular sub-area of paper space.
/// </summary>
public sealed record PaperViewportStub(
    Guid Id,
    Vec2 Min,
    Vec2 Max,
    Vec2? ViewCenter = null,
    double Scale = 0,
    bool Locked = false,
    Vec2 UcsOrigin = default,
    double UcsAngleDeg = 0)
{
    public bool HasCustomCamera => PaperViewportCamera.HasCustomCamera(this);

    /// <summary>
    /// Any nonzero origin counts as a custom UCS. An angle counts only above 1e-9 degrees, so
    /// rounding noise in the angle is ignored.
    /// </summary>
    public bool HasCustomUcs =>
        !UcsOrigin.Equals(Vec2.Zero) || Math.Abs(UcsAngleDeg) > 1e-9;

    public Ucs2D Ucs => new(UcsOrigin, UcsAngleDeg);

    public PaperViewportStub Copy() => this with { };
}

/*
 * Immutable records describing hatch patterns: line families with optional dash lists and dot
 * families, each with angle, spacing, offsets and row shift, grouped under a named pattern with a
 * material, plus a result holding segments and dots.
 */
using System.Collections.Generic;

namespace GalbeLix.Core.Geometry;

public readonly record struct HatchPatternLineDef(
    double AngleDeg, double SpacingMm,
    double AcrossOffsetMm = 0.0,
    double AlongOffsetMm  = 0.0,
    double RowShiftMm     = 0.0,
    IReadOnlyList<double>? Dashes = null);

public readonly record struct HatchPatternDotDef(
    double AngleDeg, double SpacingMm, double StepMm,
    double AcrossOffsetMm = 0.0,
    double AlongOffsetMm  = 0.0,
    double RowShiftMm     = 0.0);

public sealed record HatchPatternDef(
    string Name,
    string Material,
    IReadOnlyList<HatchPatternLineDef> Lines,
    IReadOnlyList<HatchPatternDotDef> Dots);

public sealed record HatchPatternResult(
    IReadOnlyList<(Vec2 A, Vec2 B)> Segments,
    IReadOnlyList<Vec2> Dots,
    bool Truncated)
{
    /// <summary>
    /// Shared empty result built on empty arrays, with ScaleUsed 1.0 and Widened false.
    /// </summary>
    public static readonly HatchPatternResult Empty =
        new(System.Array.Empty<(Vec2, Vec2)>(), System.Array.Empty<Vec2>(), false);

    /// <summary>
    /// Ignores Truncated: a truncated result with no items still counts as empty.
    /// </summary>
    public bool IsEmpty => Segments.Count == 0 && Dots.Count == 0;

    public double ScaleUsed { get; init; } = 1.0;

    public bool Widened { get; init; } = false;
}

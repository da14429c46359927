/*
 * Describes a plot area as an axis-aligned rectangle and records the requested and applied areas,
 * with an optional reason that marks a fallback.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

public readonly record struct PlotRect(Vec2 Min, Vec2 Max)
{
    public double Width => Max.X - Min.X;
    public double Height => Max.Y - Min.Y;

    /// <summary>
    /// Both sides must exceed 1e-6, so degenerate or inverted rectangles are rejected.
    /// </summary>
    public bool IsUsable => Width > 1e-6 && Height > 1e-6;

    /// <summary>
    /// Normalizes any two opposite corners: (5,1) and (2,4) give Min (2,1) and Max (5,4).
    /// </summary>
    public static PlotRect FromCorners(Vec2 a, Vec2 b)
        => new(new Vec2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
            new Vec2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

    public PlotRect Inflate(double margin)
        => new(new Vec2(Min.X - margin, Min.Y - margin),
            new Vec2(Max.X + margin, Max.Y + margin));

    public string Describe()
        => $"{Min.X:0.###},{Min.Y:0.###} → {Max.X:0.###},{Max.Y:0.###}";
}

public readonly record struct PlotAreaResolution(
    PlotRect Rect,
    string Requested,
    string Applied,
    string? FallbackReason)
{
    public bool IsFallback => FallbackReason is not null;
}

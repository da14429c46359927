namespace GalbeLix.Core.Entities;

/// <summary>One stroke family in a preset pattern (angle in degrees, spacing in millimetres, optional dash and gap).</summary>
public readonly record struct HatchLineDef(double AngleDeg, double SpacingMm, double DashMm = 0, double GapMm = 0);

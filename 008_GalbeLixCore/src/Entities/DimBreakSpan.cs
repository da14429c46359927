namespace GalbeLix.Core.Entities;

/// <summary>Một khoảng ngắt trên đường kích thước, theo tham số 0..1 dọc đường (Start ≤ End).</summary>
public readonly record struct DimBreakSpan(double Start, double End);

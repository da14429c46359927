namespace GalbeLix.Core.Entities;

/// <summary>Khoảng ngắt trên đường kích thước, theo tham số 0..1 dọc đường kích thước.</summary>
public readonly record struct DimBreakSpan(double Start, double End);

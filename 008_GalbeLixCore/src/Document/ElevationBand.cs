namespace GalbeLix.Core.Document;

/// <summary>Dải cao độ của một cấu kiện: cao độ đáy và đỉnh (mm, tính từ cốt ±0.00 của công trình).</summary>
public readonly record struct ElevationBand(double BottomMm, double TopMm);

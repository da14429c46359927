namespace GalbeLix.Core.Document;

/// <summary>Dải cao độ tuyệt đối (mm) một cấu kiện chiếm: đáy và đỉnh.</summary>
public readonly record struct ElevationBand(double BottomMm, double TopMm);

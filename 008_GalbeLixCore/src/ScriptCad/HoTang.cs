namespace GalbeLix.Core.ScriptCad;

/// <summary>Chỗ hở giữa đỉnh tường tầng dưới và mặt dưới sàn tầng trên (mm).</summary>
public sealed record HoTang(string TangDuoi, string TangTren, double DinhTuongMm, double DaySanTrenMm, double HoMm);

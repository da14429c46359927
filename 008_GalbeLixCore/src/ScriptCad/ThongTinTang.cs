namespace GalbeLix.Core.ScriptCad;

/// <summary>Một tầng của bản vẽ như kịch bản thấy: tên, cao độ, chiều cao tầng và bề dày sàn (mm).</summary>
public sealed record ThongTinTang(string Ten, double CaoDoMm, double CaoTangMm, double DaySanMm);

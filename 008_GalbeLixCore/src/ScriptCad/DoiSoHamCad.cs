namespace GalbeLix.Core.ScriptCad;

/// <summary>Một đối số đưa vào <see cref="HamCadNgoai"/>: mã vật (nếu là vật), số (nếu là số) và luôn có dạng chữ.</summary>
public sealed record DoiSoHamCad(Guid? Vat, double? So, string? Chu);

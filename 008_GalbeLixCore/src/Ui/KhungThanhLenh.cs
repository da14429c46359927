namespace GalbeLix.Core.Ui;

/// <summary>Khung thanh lệnh nổi, neo trái-dưới: lề trái, lề dưới, rộng, cao (px).</summary>
public readonly record struct KhungThanhLenh(double Trai, double Duoi, double Rong, double Cao);

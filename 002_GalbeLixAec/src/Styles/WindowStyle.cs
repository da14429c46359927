namespace GalbeLix.Aec.Styles;

/// <summary>Kiểu cửa sổ: kích thước và cao bệ.</summary>
public sealed class WindowStyle
{
    public string Name { get; set; } = "Standard";
    public double WidthMm { get; set; } = 1200;
    public double HeightMm { get; set; } = 1400;
    public double SillMm { get; set; } = 900;
}

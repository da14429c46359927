namespace GalbeLix.Aec.Catalog;

/// <summary>Kiểu cửa sổ trong thư viện dựng sẵn.</summary>
public sealed class WindowStyleDto
{
    public string Name { get; set; } = "";
    public double WidthMm { get; set; } = 1200;
    public double HeightMm { get; set; } = 1400;
    public double SillMm { get; set; } = 900;
}

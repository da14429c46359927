namespace GalbeLix.Aec.Catalog;

/// <summary>Kiểu cửa đi trong thư viện dựng sẵn.</summary>
public sealed class DoorStyleDto
{
    public string Name { get; set; } = "";
    public double WidthMm { get; set; } = 900;
    public double HeightMm { get; set; } = 2100;
    public bool SwingLeft { get; set; } = true;
}

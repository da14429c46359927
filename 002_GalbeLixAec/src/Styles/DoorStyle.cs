namespace GalbeLix.Aec.Styles;

/// <summary>Kiểu cửa đi: kích thước lọt lòng, cao bệ và chiều mở.</summary>
public sealed class DoorStyle
{
    public string Name { get; set; } = "Standard";
    public double WidthMm { get; set; } = 900;
    public double HeightMm { get; set; } = 2100;
    public double SillMm { get; set; }
    public bool SwingLeft { get; set; } = true;
}

namespace GalbeLix.Aec.Catalog;

/// <summary>Kiểu tường trong thư viện dựng sẵn.</summary>
public sealed class WallStyleDto
{
    public string Name { get; set; } = "";
    public double ThicknessMm { get; set; } = 200;
}

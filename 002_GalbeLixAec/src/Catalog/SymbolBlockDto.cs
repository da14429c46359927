namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Mô tả một khối ký hiệu của thư viện: dựng bằng <see cref="SymbolBlockFactory.Build"/> theo Kind và kích
/// thước, hoặc đọc từ tệp DXF ngoài (Kind "dxf", <see cref="SourceDxf"/>).
/// </summary>
public sealed class SymbolBlockDto
{
    public string Name { get; set; } = "";
    public string Layer { get; set; } = "0";
    public string? Kind { get; set; }
    public double WidthMm { get; set; }
    public double DepthMm { get; set; }
    public string? Caption { get; set; }
    /// <summary>Khoá nhãn dịch; null thì nhãn suy từ Kind.</summary>
    public string? LabelKey { get; set; }
    /// <summary>Từ khoá tìm kiếm thêm, cách nhau bằng dấu cách.</summary>
    public string? SearchTags { get; set; }
    /// <summary>Tệp DXF nguồn của khối ngoài thư viện dựng sẵn.</summary>
    public string? SourceDxf { get; set; }
    /// <summary>Hệ số đổi đơn vị tệp DXF sang mm.</summary>
    public double ScaleToMm { get; set; } = 1.0;
}

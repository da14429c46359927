namespace GalbeLix.Aec.Catalog;

/// <summary>Một nút công cụ trên bảng thư viện; Tag là lệnh, ví dụ "WALL|200" hay "INSERT|tên khối".</summary>
public sealed class PaletteToolDto
{
    public string Caption { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Icon { get; set; } = "IconInsert";
    public string? LabelKey { get; set; }
}

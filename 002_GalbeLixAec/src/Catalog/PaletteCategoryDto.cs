namespace GalbeLix.Aec.Catalog;

/// <summary>Một nhóm công cụ trên bảng thư viện.</summary>
public sealed class PaletteCategoryDto
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? LabelKey { get; set; }
    public List<PaletteToolDto> Tools { get; set; } = new();
}

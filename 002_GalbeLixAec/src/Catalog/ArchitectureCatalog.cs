using System.Text.Json.Serialization;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Thư viện kiến trúc: kiểu tường/cửa/cửa sổ dựng sẵn, khối ký hiệu và các nhóm công cụ của bảng thư viện.
/// </summary>
public sealed class ArchitectureCatalog
{
    public List<WallStyleDto> Walls { get; set; } = new();
    public List<DoorStyleDto> Doors { get; set; } = new();
    public List<WindowStyleDto> Windows { get; set; } = new();
    public List<SymbolBlockDto> Blocks { get; set; } = new();
    public List<PaletteCategoryDto> Categories { get; set; } = new();

    /// <summary>Đọc hình của khối DXF ngoài (Kind "dxf"); ứng dụng gắn vào, không gắn thì khối DXF không dựng được.</summary>
    [JsonIgnore] public Func<SymbolBlockDto, IReadOnlyList<Entity>?>? DxfGeometryLoader { get; set; }

    /// <summary>Tìm khối theo tên, không phân biệt hoa thường.</summary>
    public SymbolBlockDto? TimKhoi(string? name) => string.IsNullOrWhiteSpace(name) ? null
        : Blocks.FirstOrDefault(b => string.Equals(b.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Dựng định nghĩa khối: khối DXF qua <see cref="DxfGeometryLoader"/>, còn lại qua <see cref="SymbolBlockFactory"/>.</summary>
    public BlockDefinition? DungKhoi(SymbolBlockDto b)
    {
        if (!string.IsNullOrWhiteSpace(b.SourceDxf) || string.Equals(b.Kind, "dxf", StringComparison.OrdinalIgnoreCase))
            return DxfGeometryLoader?.Invoke(b) is { Count: > 0 } hinh ? new BlockDefinition { Name = b.Name, Entities = hinh.ToList() } : null;
        return SymbolBlockFactory.Build(b);
    }

    /// <summary>
    /// Đưa các khối dựng sẵn vào bản vẽ; overwrite false giữ khối cùng tên đã có. Khối DXF ngoài chỉ nạp
    /// khi dùng tới (ExternalDxfLibraryScanner.EnsureBlockLoaded). Trả số khối đã đưa vào.
    /// </summary>
    public int SeedBlocks(ProjectDocument doc, bool overwrite)
    {
        int n = 0;
        foreach (var b in Blocks)
        {
            if (string.IsNullOrWhiteSpace(b.Name) || !string.IsNullOrWhiteSpace(b.SourceDxf)) continue;
            if (!overwrite && doc.Blocks.ContainsKey(b.Name)) continue;
            if (DungKhoi(b) is not { } khoi) continue;
            doc.Blocks[b.Name] = khoi;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Thêm kiểu tường/cửa/cửa sổ của thư viện vào bảng kiểu; refresh true thì kiểu cùng tên cũng lấy lại
    /// số đo của thư viện, và mỗi kiểu bị đổi số đo để lại một cảnh báo trong <see cref="StyleLibrary.StyleWarnings"/>.
    /// Trả số kiểu thêm mới.
    /// </summary>
    public int ApplyStyles(StyleLibrary styles, bool refresh = false)
    {
        int n = 0;
        foreach (var w in Walls)
        {
            var k = styles.FindWall(w.Name);
            if (k == null) { styles.Walls.Add(new WallStyle { Name = w.Name, ThicknessMm = w.ThicknessMm }); n++; }
            else if (refresh && !k.HasLayers && k.ThicknessMm != w.ThicknessMm)
            { CanhBao(styles, $"Kiểu tường \"{k.Name}\" lấy lại bề dày thư viện {w.ThicknessMm:0} mm (đang là {k.ThicknessMm:0})."); k.ThicknessMm = w.ThicknessMm; }
        }
        foreach (var d in Doors)
        {
            var k = styles.FindDoor(d.Name);
            if (k == null) { styles.Doors.Add(new DoorStyle { Name = d.Name, WidthMm = d.WidthMm, HeightMm = d.HeightMm, SwingLeft = d.SwingLeft }); n++; }
            else if (refresh && (k.WidthMm != d.WidthMm || k.HeightMm != d.HeightMm || k.SwingLeft != d.SwingLeft))
            {
                CanhBao(styles, $"Kiểu cửa \"{k.Name}\" lấy lại số đo thư viện {d.WidthMm:0}×{d.HeightMm:0}.");
                k.WidthMm = d.WidthMm; k.HeightMm = d.HeightMm; k.SwingLeft = d.SwingLeft;
            }
        }
        foreach (var w in Windows)
        {
            var k = styles.FindWindow(w.Name);
            if (k == null) { styles.Windows.Add(new WindowStyle { Name = w.Name, WidthMm = w.WidthMm, HeightMm = w.HeightMm, SillMm = w.SillMm }); n++; }
            else if (refresh && (k.WidthMm != w.WidthMm || k.HeightMm != w.HeightMm || k.SillMm != w.SillMm))
            {
                CanhBao(styles, $"Kiểu cửa sổ \"{k.Name}\" lấy lại số đo thư viện {w.WidthMm:0}×{w.HeightMm:0}, bệ {w.SillMm:0}.");
                k.WidthMm = w.WidthMm; k.HeightMm = w.HeightMm; k.SillMm = w.SillMm;
            }
        }
        return n;
    }

    private static void CanhBao(StyleLibrary styles, string loi)
    {
        lock (styles.StyleWarnings) styles.StyleWarnings.Add(loi);
    }
}

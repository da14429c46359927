using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;

namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Nạp thư viện kiến trúc một lần cho cả phiên: bộ dựng sẵn (<see cref="BuiltInArchitectureCatalog.Create"/>)
/// cộng thư viện DXF ngoài mà ứng dụng gắn vào, rồi áp vào bảng kiểu và bản vẽ.
/// </summary>
public static class ArchitectureContent
{
    private static readonly object Khoa = new();
    private static ArchitectureCatalog? _current;
    private static Func<ArchitectureCatalog, int>? _napNgoai;

    /// <summary>Ngôn ngữ nhãn thư viện (mã của <see cref="CatalogLanguages"/>).</summary>
    public static string UiLanguage { get; set; } = "vi";

    /// <summary>Số khối DXF ngoài đã gộp vào thư viện.</summary>
    public static int ExternalSymbolCount { get; private set; }

    public static ArchitectureCatalog Current => EnsureLoaded();

    /// <summary>Nạp thư viện nếu chưa nạp; trả thư viện của phiên.</summary>
    public static ArchitectureCatalog EnsureLoaded()
    {
        lock (Khoa)
        {
            if (_current != null) return _current;
            _current = BuiltInArchitectureCatalog.Create();
            if (_napNgoai != null) GopNgoai(_current, _napNgoai);
            return _current;
        }
    }

    /// <summary>Gắn bộ gộp thư viện DXF ngoài; thư viện đã nạp thì gộp ngay.</summary>
    public static void AttachExternalMerger(Func<ArchitectureCatalog, int> merger)
    {
        lock (Khoa)
        {
            _napNgoai = merger;
            if (_current != null) GopNgoai(_current, merger);
        }
    }

    /// <summary>
    /// Áp thư viện vào phiên: thêm kiểu còn thiếu vào bảng kiểu (refreshSystemStyles thì kiểu dựng sẵn lấy lại
    /// số đo gốc) và đưa khối ký hiệu còn thiếu vào bản vẽ.
    /// </summary>
    public static void ApplyToSession(StyleLibrary styles, ProjectDocument doc, bool refreshSystemStyles = true)
    {
        var cat = Current;
        cat.ApplyStyles(styles, refreshSystemStyles);
        cat.SeedBlocks(doc, overwrite: false);
    }

    private static void GopNgoai(ArchitectureCatalog cat, Func<ArchitectureCatalog, int> merger)
    {
        ExternalSymbolCount += merger(cat);
        XepLaiTheoTen(cat);
    }

    /// <summary>Công cụ DXF ở nhóm "Khác" được chuyển sang nhóm dxf_* suy từ tên tệp (PhanLoaiTenKyHieu), nếu nhóm đó có.</summary>
    private static void XepLaiTheoTen(ArchitectureCatalog cat)
    {
        var khac = cat.Categories.FirstOrDefault(c => c.Id == "dxf_other");
        if (khac == null) return;
        foreach (var tool in khac.Tools.ToList())
        {
            var khoi = cat.TimKhoi(tool.Tag.StartsWith("INSERT|", StringComparison.Ordinal) ? tool.Tag[7..] : null);
            var ten = Path.GetFileNameWithoutExtension(khoi?.SourceDxf ?? khoi?.Name ?? "");
            var dich = PhanLoaiTenKyHieu.NhomTheoTen(ten) is { } nhom ? cat.Categories.FirstOrDefault(c => c.Id == nhom) : null;
            if (dich == null || dich == khac) continue;
            khac.Tools.Remove(tool);
            dich.Tools.Add(tool);
        }
    }
}

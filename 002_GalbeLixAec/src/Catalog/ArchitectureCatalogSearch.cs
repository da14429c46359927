namespace GalbeLix.Aec.Catalog;

/// <summary>Tìm công cụ trên bảng thư viện theo chữ gõ (không dấu, không phân biệt hoa thường) và theo nhóm.</summary>
public static class ArchitectureCatalogSearch
{
    /// <summary>Một kết quả: công cụ và nhóm chứa nó.</summary>
    public sealed record Hit(PaletteToolDto Tool, string CategoryId, string CategoryTitle);

    /// <summary>Các lựa chọn nhóm: "*" (tất cả) đứng đầu, rồi từng nhóm theo thứ tự thư viện.</summary>
    public static IEnumerable<(string Id, string Label)> CategoryChoices(ArchitectureCatalog catalog)
    {
        yield return ("*", string.Equals(ArchitectureContent.UiLanguage, "vi", StringComparison.OrdinalIgnoreCase) ? "Tất cả" : "All");
        foreach (var c in catalog.Categories) yield return (c.Id, c.Title);
    }

    /// <summary>
    /// Công cụ của nhóm <paramref name="categoryId"/> ("*" = mọi nhóm) có đủ mọi từ của <paramref name="query"/>
    /// trong nhãn, tag, tên khối hay từ khoá khối; chữ trống lấy cả nhóm. Một tag chỉ ra một lần.
    /// </summary>
    public static IReadOnlyList<Hit> Search(ArchitectureCatalog catalog, string? query, string? categoryId)
    {
        var tu = PhanLoaiTenKyHieu.TachTu(query ?? "");
        var daCo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ketQua = new List<Hit>();
        foreach (var c in catalog.Categories)
        {
            if (!string.IsNullOrEmpty(categoryId) && categoryId != "*" && c.Id != categoryId) continue;
            foreach (var t in c.Tools)
            {
                if (tu.Count > 0)
                {
                    var khoi = t.Tag.StartsWith("INSERT|", StringComparison.OrdinalIgnoreCase) ? catalog.TimKhoi(t.Tag[7..]) : null;
                    var chu = PhanLoaiTenKyHieu.TachTu($"{t.Caption} {t.Tag} {t.LabelKey} {c.Title} {khoi?.Caption} {khoi?.Kind} {khoi?.SearchTags}");
                    if (!tu.All(w => chu.Any(x => x.StartsWith(w, StringComparison.Ordinal)))) continue;
                }
                if (daCo.Add(t.Tag)) ketQua.Add(new Hit(t, c.Id, c.Title));
            }
        }
        return ketQua;
    }

    /// <summary>Trang giới thiệu: lấy lần lượt mỗi nhóm một công cụ, vòng lại, tới tối đa <paramref name="max"/> công cụ.</summary>
    public static IReadOnlyList<Hit> Showcase(ArchitectureCatalog catalog, int max)
    {
        var ketQua = new List<Hit>();
        var daCo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; ketQua.Count < max; i++)
        {
            bool conNua = false;
            foreach (var c in catalog.Categories)
            {
                if (i >= c.Tools.Count) continue;
                conNua = true;
                if (ketQua.Count < max && daCo.Add(c.Tools[i].Tag)) ketQua.Add(new Hit(c.Tools[i], c.Id, c.Title));
            }
            if (!conNua) break;
        }
        return ketQua;
    }

    /// <summary>Lọc danh sách bất kỳ theo chữ hiển thị: giữ mục có đủ mọi từ gõ; chữ trống giữ tất cả.</summary>
    public static IReadOnlyList<T> FilterByDisplay<T>(IEnumerable<T> items, Func<T, string> display, string? query)
    {
        var tu = PhanLoaiTenKyHieu.TachTu(query ?? "");
        if (tu.Count == 0) return items.ToList();
        return items.Where(x =>
        {
            var chu = PhanLoaiTenKyHieu.TachTu(display(x));
            return tu.All(w => chu.Any(c => c.StartsWith(w, StringComparison.Ordinal)));
        }).ToList();
    }
}

namespace GalbeLix.Core.Document;

/// <summary>
/// Thư viện cấu hình viewport do người dùng LƯU THỦ CÔNG, độc lập với
/// layout giấy (<see cref="NamedLayoutLibrary"/>). Cấu hình được lưu vào KHO
/// (<see cref="ProjectDocument.NamedViewportConfigs"/>), KHÔNG tự ngầm ghi đè theo
/// viewport đang chọn lúc chuyển layout.
///
/// <para>Lưu ghi đè cùng tên.</para>
/// </summary>
public static class NamedViewportConfigLibrary
{
    /// <summary>Lưu snapshot viewports hiện tại vào kho theo tên (ghi đè cùng tên).</summary>
    public static void Save(ProjectDocument doc, string name)
    {
        // Stores copies, so later edits to the live viewports never change a saved config.
        doc.NamedViewportConfigs[name] = CloneList(doc.PaperViewports);
    }

    /// <summary>
    /// Áp cấu hình đã lưu lên viewports hiện tại (thay toàn bộ). Giá trị trong
    /// kho là bản sao độc lập — không bao giờ tham chiếu thẳng vào
    /// viewport đang dùng. Trả về false nếu tên không tồn tại.
    /// </summary>
    public static bool Restore(ProjectDocument doc, string name)
    {
        if (!doc.NamedViewportConfigs.TryGetValue(name, out var stored)) return false;
        doc.PaperViewports.Clear();
        // Copies again on restore, so restoring the same name twice gives two independent sets of
        // viewports.
        foreach (var v in CloneList(stored)) doc.PaperViewports.Add(v);
        return true;
    }

    /// <summary>Xoá cấu hình đã lưu. Trả về true nếu xoá được.</summary>
    public static bool Delete(ProjectDocument doc, string name)
        => doc.NamedViewportConfigs.Remove(name);

    /// <summary>Danh sách tên cấu hình đã lưu, sắp xếp không phân biệt hoa/thường.</summary>
    public static IEnumerable<string> Names(ProjectDocument doc)
        => doc.NamedViewportConfigs.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

    private static List<PaperViewportStub> CloneList(IEnumerable<PaperViewportStub> source)
        => source.Select(v => v.Copy()).ToList();
}

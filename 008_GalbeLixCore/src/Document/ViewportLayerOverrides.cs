using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Document;

/// <summary>
/// Lớp đóng băng riêng theo khung nhìn (VPLAYER, LAYVPI), lưu trong <see cref="ProjectDocument.ViewportLayerFrozen"/>
/// theo khoá khung nhìn: "MODEL" cho không gian mô hình, <see cref="PaperViewportStoreKey"/> cho khung nhìn giấy.
/// Tập lớp theo tên, không phân biệt hoa thường.
/// </summary>
public static class ViewportLayerOverrides
{
    public const string ModelKey = "MODEL";

    public static string PaperViewportStoreKey(Guid viewportId) => "PVP:" + viewportId.ToString("D");

    /// <summary>Khung nhìn giấy đang kích hoạt, không thì không gian mô hình.</summary>
    public static string ActiveViewportKey(DraftingSettings? settings, ProjectDocument doc) =>
        doc.ActivePaperViewportId is { } id ? PaperViewportStoreKey(id) : ModelKey;

    /// <summary>Tập lớp đóng băng của khung nhìn; tạo tập rỗng khi chưa có.</summary>
    public static HashSet<string> GetFrozenSet(ProjectDocument doc, string viewportKey)
    {
        if (!doc.ViewportLayerFrozen.TryGetValue(viewportKey, out var set))
            doc.ViewportLayerFrozen[viewportKey] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return set;
    }

    public static bool IsFrozenForDisplay(ProjectDocument doc, string viewportKey, string layerName) =>
        doc.ViewportLayerFrozen.TryGetValue(viewportKey, out var set) && set.Contains(layerName);

    public static bool IsLayerHiddenInView(ProjectDocument doc, DraftingSettings settings, string layerName) =>
        IsFrozenForDisplay(doc, ActiveViewportKey(settings, doc), layerName);
}

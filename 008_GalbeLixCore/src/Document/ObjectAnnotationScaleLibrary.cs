using System.Globalization;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>
/// Quản lý các annotation scale được gán RIÊNG cho từng đối tượng annotative
/// (<see cref="ProjectDocument.ObjectAnnotationScales"/>), giống CAD:
/// <c>OBJECTSCALE</c> cho text/mleader, <c>HATCHCONTROLDISPLAY</c> cho hatch.
///
/// <para>
/// Đây là tập hợp phẳng theo đối tượng; không có khái niệm "hiện hành" riêng —
/// giá trị đại diện/hiển thị chọn từ tập hợp này khi resolve.
/// </para>
/// </summary>
public static class ObjectAnnotationScaleLibrary
{
    /// <summary>Tập annotation scale hiện gán cho đối tượng (tạo mới nếu chưa có).</summary>
    public static HashSet<double> GetOrCreate(ProjectDocument doc, Guid entityId)
    {
        if (!doc.ObjectAnnotationScales.TryGetValue(entityId, out var set))
        {
            // The new empty set is stored in the map, so calling this alone creates an entry.
            set = [];
            doc.ObjectAnnotationScales[entityId] = set;
        }
        return set;
    }

    /// <summary>Tập annotation scale đã gán (rỗng nếu đối tượng chưa có entry), đã sắp xếp tăng dần.</summary>
    public static IReadOnlyCollection<double> GetScales(ProjectDocument doc, Guid entityId)
        => doc.ObjectAnnotationScales.TryGetValue(entityId, out var set)
            ? set.OrderBy(s => s).ToList()
            : new List<double>();

    /// <summary>Thêm một scale vào tập. Trả về false nếu đối tượng đã có sẵn scale này.</summary>
    public static bool Add(ProjectDocument doc, Guid entityId, double scale)
        => GetOrCreate(doc, entityId).Add(scale);

    /// <summary>Gỡ một scale khỏi tập. Trả về false nếu đối tượng hoặc scale không tồn tại.</summary>
    public static bool Remove(ProjectDocument doc, Guid entityId, double scale)
        => doc.ObjectAnnotationScales.TryGetValue(entityId, out var set) && set.Remove(scale);

    /// <summary>Thay toàn bộ tập bằng đúng một scale (reset về one scale).</summary>
    public static bool ResetToScale(ProjectDocument doc, Guid entityId, double scale)
    {
        if (!IsValidScale(scale)) return false;
        // Chỉ đúng một scale đã là trạng thái đó rồi thì không cần báo "đã đổi":
        // tránh đẩy một bước Undo rỗng khi người dùng chọn lại chính nó.
        if (doc.ObjectAnnotationScales.TryGetValue(entityId, out var set) &&
            set.Count == 1 && set.Contains(scale))
            return false;
        // Reuses the existing set when there is one, so anyone holding a reference to that set
        // sees the reset.
        set = GetOrCreate(doc, entityId);
        set.Clear();
        set.Add(scale);
        return true;
    }

    /// <summary>Gán lại toàn bộ tập (dùng khi khôi phục Undo). Tập rỗng thì xoá entry.</summary>
    public static void ReplaceScales(ProjectDocument doc, Guid entityId, IEnumerable<double> scales)
    {
        // Invalid scales (zero or less) are dropped, so an input with only invalid values removes
        // the entry.
        var set = scales.Where(IsValidScale).ToHashSet();
        if (set.Count == 0)
            doc.ObjectAnnotationScales.Remove(entityId);
        else
            doc.ObjectAnnotationScales[entityId] = set;
    }

    /// <summary>
    /// Parse chuỗi số do người dùng nhập (e.g. "0.02", "50"). Trả về false nếu không hợp lệ.
    /// </summary>
    public static bool TryParseScale(string input, out double scale)
    {
        scale = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        // Thử Invariant (dấu "."), fallback CurrentCulture (hệ định dạng số vi-VN dùng ",").
        return double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out scale)
            || double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out scale);
    }

    /// <summary>
    /// NaN fails this test; infinity passes.
    /// </summary>
    public static bool IsValidScale(double scale) => scale > 0;

    /// <summary>
    /// Hệ số co giãn hiển thị cho hatch annotative, chọn scale CÓ SẴN của đối
    /// tượng gần nhất với <paramref name="hienHanh"/> bằng <b>khoảng cách log</b>
    /// (<c>|ln(g/hienHanh)|</c>). Hatch không annotative trả về 1; nếu hatch
    /// không có annotation scale nào thì trả về trọn <paramref name="hienHanh"/>.
    /// </summary>
    public static double HatchDisplayFactor(ProjectDocument doc, CadHatch hatch, double hienHanh)
    {
        if (!hatch.IsAnnotative) return 1.0;
        // A current scale that is zero, negative or not finite falls back to 1.
        double a = hienHanh > 0 && double.IsFinite(hienHanh) ? hienHanh : 1.0;
        if (!doc.ObjectAnnotationScales.TryGetValue(hatch.Id, out var set)
            || set.Count == 0)
            return a;
        double best = double.NaN, bestKc = double.MaxValue;
        // Sorting ascending, together with the strict tolerance test, means that on equal log
        // distance the smaller scale wins. For example, with current 1, both 0.5 and 2 are ln 2
        // away, so 0.5 is chosen.
        foreach (var g in set.OrderBy(x => x))
        {
            if (!(IsValidScale(g) && double.IsFinite(g))) continue;
            // An exact match (within 1e-12) returns at once.
            if (System.Math.Abs(g - a) <= 1e-12) return a;
            double kc = System.Math.Abs(System.Math.Log(g / a));
            if (kc < bestKc - 1e-12) { bestKc = kc; best = g; }
        }
        // NaN here means every stored scale was invalid, so the current scale is used.
        return double.IsNaN(best) ? a : best;
    }
}

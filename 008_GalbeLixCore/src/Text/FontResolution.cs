using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Text;

/// <summary>
/// Phân giải <em>phông được đặt tên</em> (TrueType): áp ánh xạ phông của cấu hình, chuẩn hoá tên họ
/// phông và lập danh sách ứng viên kèm phương án dự phòng. Việc kiểm tra phông có sẵn hay không
/// thuộc phía kết xuất.
/// </summary>
public static class FontResolution
{
    /// <summary>Chuỗi ký tự tiếng Việt có dấu tiêu biểu.</summary>
    public const string ThuTiengViet = "ằấẩếệỗợừữỹịđĐƯƠĂ";

    /// <summary>Đuôi phần mở rộng phông mà các tên thường kèm theo.</summary>
    private static readonly string[] DuoiTepPhong = { ".ttf", ".otf", ".ttc", ".shx" };

    /// <summary>
    /// Phương án dự phòng dựng sẵn, đặt cuối danh sách ứng viên, sau mọi tên do yêu cầu và cấu hình
    /// chỉ định.
    /// </summary>
    public static IReadOnlyList<string> DuPhongDungSan { get; } = new[]
    {
        "Arial", "Segoe UI", "Times New Roman", "Tahoma", "DejaVu Sans", "Liberation Sans",
        "Noto Sans",
    };

    public static bool LaTepNetDon(string raw) =>
        (raw ?? "").Trim().Trim('"').EndsWith(".shx", StringComparison.OrdinalIgnoreCase);

    public static string ChuanHoaTenHo(string raw)
    {
        // Surrounding quotes are removed after trimming, so "\"Arial.ttf\"" yields Arial.
        string t = (raw ?? "").Trim().Trim('"');
        if (t.Length == 0) return "";
        // Only the first matching extension is stripped, so "Arial.ttf.ttf" becomes "Arial.ttf".
        foreach (string duoi in DuoiTepPhong)
        {
            if (t.EndsWith(duoi, StringComparison.OrdinalIgnoreCase))
                return t[..^duoi.Length].Trim();
        }
        return t;
    }

    /// <summary>
    /// Ánh xạ theo <see cref="DraftingSettings.FontMap"/>: khớp tên y nguyên trước, rồi theo dạng sạch
    /// (bỏ đuôi mở rộng và khoảng trắng thừa).
    /// </summary>
    public static string ApDungFontMap(string raw, DraftingSettings settings)
    {
        string t = (raw ?? "").Trim();
        if (t.Length == 0 || settings == null) return t;

        // An exact match of the trimmed raw name takes precedence; a blank mapped value falls
        // through to the cleaned-name lookup.
        if (settings.FontMap.TryGetValue(t, out string? thangTay) && !string.IsNullOrWhiteSpace(thangTay))
            return thangTay.Trim();
        string sach = ChuanHoaTenHo(t);
        if (sach.Length > 0 && settings.FontMap.TryGetValue(sach, out string? ban) && !string.IsNullOrWhiteSpace(ban))
            return ban.Trim();
        return t;
    }

    /// <summary>
    /// Thu mọi ứng viên theo thứ tự ưu tiên (phông yêu cầu, FontAlt, BigfontaltPath, dự phòng dựng
    /// sẵn), bỏ trùng không phân biệt hoa thường và bỏ tệp .shx; không kiểm tra phông có sẵn hay không.
    /// </summary>
    public static IReadOnlyList<string> DanhSachUngVien(string phongYeuCau, DraftingSettings settings)
    {
        var ra = new List<string>();
        void Them(string raw)
        {
            string moi = ApDungFontMap(raw, settings);
            // The check runs on the mapped name, so a FontMap entry can turn a .shx name into a
            // TrueType family and keep it, or the reverse.
            if (LaTepNetDon(moi)) return; // .shx thuần hình không có nghĩa đối với kết xuất TrueType
            string ho = ChuanHoaTenHo(moi);
            if (ho.Length == 0) return;
            // Deduplication is case-insensitive and the first spelling wins, so a requested
            // "arial" keeps its casing and the built-in "Arial" is dropped.
            if (ra.Any(x => string.Equals(x, ho, StringComparison.OrdinalIgnoreCase))) return;
            ra.Add(ho);
        }
        // Order sets priority: requested font, then FontAlt, then BigfontaltPath, then the
        // built-in fallbacks last.
        Them(phongYeuCau);
        // A null settings gives a null raw name here, which normalises to empty and is skipped.
        Them(settings?.FontAlt);
        Them(settings?.BigfontaltPath);
        foreach (string du in DuPhongDungSan) Them(du);
        return ra;
    }
}

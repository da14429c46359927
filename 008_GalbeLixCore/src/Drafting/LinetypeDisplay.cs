using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Kiểu nét hiệu lực của đối tượng (tên riêng, hoặc của lớp khi để ByLayer/trống), phân nhóm theo tên và
/// tỉ lệ nét (LTSCALE × tỉ lệ nét của đối tượng) để vẽ.
/// </summary>
public static class LinetypeDisplay
{
    /// <summary>Nhóm theo tên: trống/ByLayer → theo lớp; tên có DASH/HIDDEN → nét đứt; CENTER/PHANTOM/DOT → nét chuyền.</summary>
    public static KieuNet PhanLoai(string? ten)
    {
        var t = (ten ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0 || t == "BYLAYER") return KieuNet.TheoLop;
        if (t.Contains("CENTER") || t.Contains("PHANTOM") || t.Contains("DASHDOT") || t.Contains("DOT")) return KieuNet.Center;
        if (t.Contains("DASH") || t.Contains("HIDDEN")) return KieuNet.Dashed;
        return KieuNet.Lien;
    }

    /// <summary>Tên kiểu nét hiệu lực: của đối tượng, hoặc của lớp khi đối tượng để ByLayer/trống.</summary>
    public static string TenThucDung(string? tenVat, string? tenLop) =>
        PhanLoai(tenVat) == KieuNet.TheoLop ? (tenLop ?? "").Trim() : tenVat!.Trim();

    /// <summary>Nhóm của kiểu nét hiệu lực; lớp cũng ByLayer/trống thì là nét liền.</summary>
    public static KieuNet PhanLoaiThucDung(string? tenVat, string? tenLop) =>
        PhanLoai(TenThucDung(tenVat, tenLop)) is var k && k == KieuNet.TheoLop ? KieuNet.Lien : k;

    /// <summary>Định nghĩa LTYPE của kiểu nét hiệu lực trong bản vẽ (khớp tên không phân biệt hoa thường), hoặc null.</summary>
    public static LinetypeDefinition? DinhNghiaThucDung(string? tenVat, string? tenLop, LinetypeLibrary? kho)
    {
        var ten = TenThucDung(tenVat, tenLop);
        if (kho?.Types == null || ten.Length == 0) return null;
        if (kho.Types.TryGetValue(ten, out var d)) return d;
        return kho.Types.FirstOrDefault(kv => string.Equals(kv.Key, ten, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>Mẫu nét màn hình (px, nét rồi hở xen kẽ) của một nhóm; nét liền là rỗng.</summary>
    public static IReadOnlyList<double> MauManHinh(KieuNet kieu) => kieu switch
    {
        KieuNet.Dashed => [12, 8],
        KieuNet.Center => [28, 8, 4, 8],
        _ => [],
    };

    /// <summary>Tỉ lệ nét của đối tượng: LTSCALE × tỉ lệ riêng; giá trị không dương/không hữu hạn coi là 1.</summary>
    public static double DashScale(Entity ent, DraftingSettings settings)
    {
        double s = settings.LtScale * ent.LinetypeScale;
        return double.IsFinite(s) && s > 0 ? s : 1.0;
    }
}

using System.Globalization;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Độ trong suốt hiệu lực (0..90 %) của một thực thể theo <see cref="TransparencyMode"/>: ByLayer lấy của lớp,
/// ByBlock lấy của khối/tham chiếu chứa (giá trị truyền xuống), Explicit dùng số riêng, Legacy dùng số riêng
/// với 0 nghĩa là theo lớp. Cùng các phép gán/đọc/nhập chữ dùng chung cho CHPROP, TRANSPARENCY, bảng thuộc tính.
/// </summary>
public static class EntityTransparency
{
    public const int ToiDa = 90;

    private static int Kep(double v) => (int)Math.Clamp(Math.Round(double.IsFinite(v) ? v : 0), 0, ToiDa);

    public static int HieuLuc(Entity ent, double lopPhanTram, int phuXuong = 0) => ent.TransparencyMode switch
    {
        TransparencyMode.ByLayer => Kep(lopPhanTram),
        TransparencyMode.ByBlock => Kep(phuXuong),
        TransparencyMode.Explicit => Kep(ent.Transparency),
        _ => ent.Transparency == 0 ? Kep(lopPhanTram) : Kep(ent.Transparency),
    };

    /// <summary>Giá trị truyền xuống hình con ByBlock của khối chèn/tham chiếu <paramref name="chen"/>.</summary>
    public static int ChoHinhConTrongKhoi(Entity chen, double lopPhanTram) => HieuLuc(chen, lopPhanTram);

    public static double ToOpacity(int hieuLuc) => 1.0 - Math.Clamp(hieuLuc, 0, 100) / 100.0;

    public static byte ToAlpha(int hieuLuc) => (byte)Math.Round(255 * ToOpacity(hieuLuc));

    public static bool LaDac(int hieuLuc) => hieuLuc <= 0;

    /// <summary>Chữ hiển thị trong bảng: ByLayer, ByBlock hoặc số (Legacy 0 là ByLayer).</summary>
    public static string TextBang(Entity e) => e.TransparencyMode switch
    {
        TransparencyMode.ByLayer => "ByLayer",
        TransparencyMode.ByBlock => "ByBlock",
        TransparencyMode.Legacy when e.Transparency == 0 => "ByLayer",
        _ => e.Transparency.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Đọc ô nhập: ByLayer, ByBlock (không phân biệt hoa thường) hoặc số nguyên 0..90.</summary>
    public static bool TryParseNhapBang(string? raw, out TransparencyMode kieu, out int giaTri)
    {
        kieu = TransparencyMode.Explicit;
        giaTri = 0;
        var t = (raw ?? "").Trim();
        if (t.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) { kieu = TransparencyMode.ByLayer; return true; }
        if (t.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) { kieu = TransparencyMode.ByBlock; return true; }
        return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out giaTri) && giaTri is >= 0 and <= ToiDa;
    }

    public static void GanKieu(Entity e, TransparencyMode kieu, int giaTri)
    {
        e.TransparencyMode = kieu;
        e.Transparency = kieu == TransparencyMode.Explicit ? Math.Clamp(giaTri, 0, ToiDa) : 0;
    }

    /// <summary>Gán một số riêng (Explicit).</summary>
    public static void GanSo(Entity e, int phanTram) => GanKieu(e, TransparencyMode.Explicit, phanTram);
}

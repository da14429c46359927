using System.Globalization;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Độ dài neo và nối chồng cốt chịu lực theo mác bê tông.
/// Bội số neo theo cấp bê tông: dưới 17,5 = 40Ø, dưới 21 = 36Ø, dưới 24 = 33Ø, dưới 28 = 30Ø, từ 28 trở lên = 28Ø;
/// mác không nhận diện được = 40Ø. Nối chồng = 1,3 × độ dài neo.
/// </summary>
public static class RebarAnchorage
{
    /// <summary>Bội số mặc định (40Ø) — dùng cho mọi mác bê tông không nhận diện được.</summary>
    public const double BoiSoMacDinh = 40;
    public const double NeoToiThieuMm = 250;
    public const double HeSoNoiChong = 1.3; // hệ số nối chồng so với độ dài neo

    /// <summary>Quy đổi mác bê tông thành một số cấp: "B..." và "C..." lấy số đứng sau chữ cái; "M..." (hoặc "#...") chia cho 12,5. Trả -1 nếu không nhận diện được.</summary>
    public static double GradeClass(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac)) return -1;
        // The comma is replaced so a decimal comma such as "B22,5" parses as 22.5 under invariant
        // culture.
        var s = mac.Trim().Replace(',', '.');
        char tiento = char.ToUpperInvariant(s[0]);
        // Only the digits and dots right after the letter are read, so "C20/25" gives 20. A second
        // dot makes parsing fail and returns -1.
        if (!double.TryParse(new string(s.Skip(1).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var so) || so <= 0) return -1;
        return tiento switch
        {
            'B' => so,                 // B12.5, B20, B25, B30, B35
            'C' => so,                 // C20/25...: lấy số đầu
            '#' or 'M' => so / 12.5,   // M200, M250, M300...: quy đổi gần đúng
            _ => -1,
        };
    }

    /// <summary>Bội số d của độ dài neo (40, 36, 33, 30, 28) theo cấp bê tông.
    /// </summary>
    public static double Multiplier(string? mac)
    {
        double cap = GradeClass(mac);
        // Unrecognised grades, such as blank, unknown letters or unparsable numbers, fall to 40Ø.
        if (cap <= 0) return BoiSoMacDinh;
        if (cap < 17.5) return BoiSoMacDinh;   // cấp dưới 17,5
        if (cap < 21) return 36;               // vd B20
        if (cap < 24) return 33;               // vd B22.5
        if (cap < 28) return 30;               // vd B25
        return 28;                             // B30 trở lên
    }

    /// <summary>Độ dài neo một đầu thanh = max(250, bội số × đường kính); 0 nếu đường kính không dương.
    /// </summary>
    public static double AnchorageMm(double duongKinhMm, string? mac)
    {
        if (duongKinhMm <= 0) return 0;
        // The 250 mm floor governs small bars. Example: 6 mm at 40Ø is 240, so 250 is used.
        return Math.Max(NeoToiThieuMm, Multiplier(mac) * duongKinhMm);
    }

    /// <summary>Đoạn nối chồng của một thanh = 1,3 × độ dài neo, làm tròn lên bội số 10 mm.
    /// </summary>
    public static double LapMm(double duongKinhMm, string? mac)
    {
        double neo = AnchorageMm(duongKinhMm, mac);
        if (neo <= 0) return 0;
        // Rounding always goes up. Example: 640 × 1.3 = 832, which becomes 840 mm.
        return Math.Ceiling(neo * HeSoNoiChong / 10.0) * 10.0;
    }
}

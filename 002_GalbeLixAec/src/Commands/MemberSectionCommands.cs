using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Đăng ký MEMSECTION/MSEC + MEMSECLIST/MSECLIST.
/// </summary>
public static class MemberSectionCommands
{
    public static void Register(CommandEngine engine)
    {
        engine.RegisterMany(new[] { "MEMSECTION", "MSEC" }, () => new MemberSectionCommand());
        engine.RegisterMany(new[] { "MEMSECLIST", "MSECLIST" }, () => new MemberSectionListCommand());
    }
}

/// <summary>
/// Tham số chi tiết tiết diện parse từ 1 dòng `MEMSECTION`:
/// `D400` `400x600` `I500x200` `H900x300` `C300x80` `L100x10` `HOP200x100`, `R30` (xoay °),
/// `TF12` (bề dày cánh), `TW10` (bề dày bụng), `M350` (mác bê tông).
/// </summary>
/// <remarks>
/// Thuần dữ liệu, KHÔNG UI. Null = tham số đó KHÔNG gõ → giữ nguyên giá trị cũ
/// của hồ sơ đích.
/// </remarks>
public sealed class MemberSectionParams
{
    /// <summary>Tiết diện (null = giữ nguyên).</summary>
    public MemberSectionShape? Dang { get; set; }
    public double? Cao { get; set; }
    public double? Rong { get; set; }
    public double? GocXoayDo { get; set; }
    public double? BeDayCanh { get; set; }
    public double? BeDayBung { get; set; }
    public string? MacBeTong { get; set; }

    /// <summary>Có gõ ít nhất 1 tham số hay chưa (chặn enter suông).</summary>
    public bool CoGiDo => Dang != null || Cao != null || Rong != null || GocXoayDo != null
                          || BeDayCanh != null || BeDayBung != null || MacBeTong != null;
}

/// <summary>
/// Parser thuần của <see cref="MemberSectionParams"/> — mọi cú pháp tiết diện
/// parse ở đây, gọi thẳng được không cần engine.
/// </summary>
public static class MemberSectionParamParser
{
    /// <summary>
    /// Tách dòng tham số (ngăn cách bằng khoảng trắng, tab hoặc dấu phẩy, không
    /// phân biệt hoa-thường). Dãy số trần = «Rộng x Cao» (một số = vuông); thép
    /// hình = «Cao x Rộng». Token không hiểu được thì báo lỗi thay vì bỏ qua.
    /// </summary>
    public static bool TryParse(string? text, out MemberSectionParams kq, out string? loi)
    {
        kq = new MemberSectionParams();
        loi = null;
        var tokens = (text ?? "").Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) { loi = "chưa gõ gì"; return false; }

        foreach (var raw in tokens)
        {
            var t = raw.Trim().ToUpperInvariant();
            if (t.Length == 0) continue;

            // A leading digit means a bare size. «400» gives 400×400 and «400X600» gives width 400
            // and height 600.
            if (char.IsDigit(t[0]))
            {
                // «400» = vuông; «400X600»/«400*600» = chữ nhật rộng X cao
                if (!TryDoc2So(t, out double a, out var b)) { loi = "không hiểu '" + raw + "'"; return false; }
                kq.Dang = MemberSectionShape.Rectangular;
                kq.Rong = a;
                kq.Cao = b ?? a;
                continue;
            }
            // HOP is checked before the single-letter cases, because 'H' would otherwise take it
            // as an H section with size "OP…".
            if (t.StartsWith("HOP", StringComparison.Ordinal))
            {
                if (!DocThep(t[3..], MemberSectionShape.ThepHop, kq, raw, ref loi)) return false;
                continue;
            }
            // TF and TW are checked before the switch for the same reason; TW could not be handled
            // under 'T' anyway.
            if (t.StartsWith("TF", StringComparison.Ordinal))
            { if (!TryDoc1So(t[2..], out var df)) { loi = "không hiểu '" + raw + "'"; return false; } kq.BeDayCanh = df; continue; }
            if (t.StartsWith("TW", StringComparison.Ordinal))
            { if (!TryDoc1So(t[2..], out var dw)) { loi = "không hiểu '" + raw + "'"; return false; } kq.BeDayBung = dw; continue; }

            switch (t[0])
            {
                case 'D': // tròn — «D400»
                    if (!TryDoc1So(t[1..], out var dk)) { loi = "không hiểu '" + raw + "'"; return false; }
                    kq.Dang = MemberSectionShape.Tron;
                    kq.Rong = dk;
                    kq.Cao = dk;
                    break;
                case 'I': if (!DocThep(t[1..], MemberSectionShape.ThepI, kq, raw, ref loi)) return false; break;
                case 'H': if (!DocThep(t[1..], MemberSectionShape.ThepH, kq, raw, ref loi)) return false; break;
                case 'C': if (!DocThep(t[1..], MemberSectionShape.ThepC, kq, raw, ref loi)) return false; break;
                case 'L': if (!DocThep(t[1..], MemberSectionShape.ThepL, kq, raw, ref loi)) return false; break;
                case 'R': if (!TryDoc1So(t[1..], out var gd, true)) { loi = "không hiểu '" + raw + "'"; return false; } kq.GocXoayDo = gd; break;
                case 'M':
                    // The grade comes from the raw token rather than the uppercased one, so its
                    // letter case is kept. For example, «m350» gives «M350» and «Mb30» gives
                    // «b30».
                    var mac = raw.Trim()[1..];
                    if (mac.Length == 0) { loi = "thiếu mác bê tông sau chữ M"; return false; }
                    kq.MacBeTong = char.IsDigit(mac[0]) ? "M" + mac : mac; // «350» = «M350»
                    break;
                default: loi = "không hiểu '" + raw + "'"; return false;
            }
        }
        // This catches input that yields no parameters, such as a line of commas.
        if (!kq.CoGiDo) { loi = "chưa gõ gì"; return false; }
        return true;
    }

    private static bool DocThep(string con, MemberSectionShape dang, MemberSectionParams kq, string raw, ref string? loi)
    {
        if (con.Length == 0) { loi = "thiếu cỡ sau '" + raw + "'"; return false; }
        if (!TryDoc2So(con, out double a, out var b)) { loi = "không hiểu '" + raw + "'"; return false; }
        kq.Dang = dang;
        // Steel sections read height first. «I500x200» gives height 500 and width 200, the reverse
        // of a bare «500x200».
        kq.Cao = a;
        kq.Rong = b;
        return true;
    }

    private static bool TryDoc2So(string s, out double a, out double? b)
    {
        a = 0;
        b = null;
        // Only the first separator splits the text. «1X2X3» leaves "2X3" for the second number,
        // which fails to parse, so the token is rejected.
        int x = s.IndexOfAny(new[] { 'X', '*' });
        if (x < 0) return TryDoc1So(s, out a);
        if (!TryDoc1So(s[..x], out a)) return false;
        if (!TryDoc1So(s[(x + 1)..], out var b2)) return false;
        b = b2;
        return true;
    }

    /// <summary>Một số thực thuần, dấu thập phân «.» (invariant — dấu phẩy đã là
    /// dấu tách token). Mặc định chỉ nhận số dương; góc xoay cho phép âm.</summary>
    private static bool TryDoc1So(string s, out double v, bool chapNhanAm = false)
    {
        v = 0;
        if (s.Length == 0) return false;
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out v)) return false;
        // NumberStyles.Float accepts words such as "Infinity", so non-finite values are filtered
        // out here.
        if (double.IsNaN(v) || double.IsInfinity(v)) return false;
        // Zero is rejected like a negative value, except for rotation angles.
        return chapNhanAm || v > 0;
    }
}

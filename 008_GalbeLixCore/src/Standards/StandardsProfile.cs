using System.Globalization;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Standards;

/// <summary>
/// Một lớp vẽ: màu (chỉ số màu AutoCAD), kiểu nét, bề dày.
/// Null values are not enforced, and neither are empty text values. Name alone requires the item to
/// exist in the drawing.
/// </summary>
public sealed class LayerRule
{
    public string Name { get; set; } = "";
    public int? ColorIndex { get; set; }
    public string? Linetype { get; set; }
    public double? LineweightMm { get; set; }
}

/// <summary>Một kiểu chữ: font, chiều cao mm.</summary>
public sealed class TextStyleRule
{
    public string Name { get; set; } = "";
    public string? FontName { get; set; }
    public double? HeightMm { get; set; }
}

/// <summary>Một kiểu kích thước: chiều cao chữ, cỡ mũi tên mm.</summary>
public sealed class DimStyleRule
{
    public string Name { get; set; } = "";
    public double? TextHeightMm { get; set; }
    public double? ArrowSizeMm { get; set; }
}

/// <summary>
/// Bộ quy tắc chuẩn đã nạp từ <c>.std</c>, chỉ dùng để đối chiếu.
///
/// Định dạng là <c>ini</c> có mục: tiêu đề <c>[NHÓM]</c>, hoặc đầu dòng
/// <c>NHÓM: tên, khoá=giá trị, ...</c>. Tên khoá tiếng Việt không dấu
/// (<c>MAU</c>/<c>NET</c>/...) đều được chấp nhận, tên gốc AutoCAD
/// (<c>COLOR</c>, <c>LTYPE</c>, <c>FONT</c>...) cũng vậy.
///
/// <para>
/// Nhóm và khoá đọc <b>không phân biệt hoa thường và bỏ dấu cách, gạch
/// dưới</b> — "Dim styles", "DIM_STYLE" cùng là một nhóm. Khoá độc lập theo
/// nhóm: <c>CAO</c> của kiểu chữ và của kiểu kích thước là hai khoá khác nhau.
/// </para>
/// </summary>
public sealed class StandardsProfile
{
    public string Name { get; set; } = "";

    public Dictionary<string, LayerRule> Layers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, TextStyleRule> TextStyles { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DimStyleRule> DimStyles { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lỗi và cảnh báo lúc đọc tệp, không nuốt im. Một tệp chuẩn viết sai nếu
    /// bỏ qua âm thầm thì đồng nghĩa kiểm tra không thực sự kiểm tra gì cả.
    /// </summary>
    public List<string> ParseWarnings { get; } = new();

    /// <summary>
    /// Tuỳ chọn <c>THUA=BAO</c> (trong nhóm tuỳ chọn) bật/tắt báo lớp hiện có
    /// trong bản vẽ mà tệp chuẩn không khai. Mặc định bật.
    /// </summary>
    public bool ReportExtras { get; set; } = true;

    public bool IsEmpty =>
        Layers.Count == 0 && TextStyles.Count == 0 && DimStyles.Count == 0;

    /// <summary>
    /// Parse never throws on bad content: every unreadable header, missing name, bad pair or
    /// unknown key becomes a ParseWarnings entry and the line or token is skipped. Null content
    /// gives an empty profile.
    /// </summary>
    public static StandardsProfile Parse(string? content, string name = "")
    {
        var profile = new StandardsProfile { Name = name };
        // Lines before any header fall into the layer group, so a file of bare "TUONG, MAU=DO"
        // lines is read as layers.
        var current = "LOP";

        var lines = (content ?? "").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // Splitting on '\n' leaves '\r' on CRLF lines; trimming it before the comment and
            // header checks keeps "[LAYER]\r" recognised.
            var line = lines[i].Trim().Trim('\r').Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;

            // Tiêu đề mục: [LAYER], [STYLE], [DIMSTYLES], [TUYCHON]...
            if (line[0] == '[' && line[^1] == ']')
            {
                // An unknown header keeps the previous section rather than resetting it, so
                // following lines still land in the last good group.
                var resolved = ResolveSection(line[1..^1], fallback: "");
                if (resolved.Length == 0)
                    profile.ParseWarnings.Add($"dòng {i + 1}: không hiểu nhóm '{line}', bỏ qua.");
                else
                    current = resolved;
                continue;
            }

            // Dòng có dấu hai chấm có thể tự đổi nhóm: "LAYER: TUONG, MAU=DO".
            var section = current;
            var body = line;
            var colon = line.IndexOf(':');
            // colon > 0 ignores a leading colon. A prefix that is not a group name leaves the
            // whole line as the body, so a name containing ':' still parses as an entry.
            if (colon > 0)
            {
                var maybe = ResolveSection(line[..colon], fallback: "");
                if (maybe.Length > 0)
                {
                    // A "GROUP:" prefix changes only this line's section; the next line goes back
                    // to the current header section.
                    section = maybe;
                    body = line[(colon + 1)..].Trim();
                }
            }
            if (body.Length == 0) continue;

            if (section == "TUYCHON")
            {
                profile.DocTuyChon(body, i + 1);
                continue;
            }

            // Values cannot contain commas: "FONT=a,b" splits into a pair plus a stray "b" that is
            // warned about.
            var tokens = body.Split(',', StringSplitOptions.TrimEntries);
            // Split always yields at least one token, so tokens[0] exists even for a body with no
            // commas.
            var ten = tokens[0];
            if (ten.Length == 0) { profile.ParseWarnings.Add($"dòng {i + 1}: thiếu tên, bỏ qua."); continue; }

            var pair = new List<(string Key, string Value)>();
            for (var k = 1; k < tokens.Length; k++)
            {
                if (tokens[k].Length == 0) continue;
                var eq = tokens[k].IndexOf('=');
                // Rejects "=x" (no key) and "x=" (no value); "MAU==DO" passes with value "=DO",
                // which then fails the colour check.
                if (eq <= 0 || eq >= tokens[k].Length - 1)
                {
                    profile.ParseWarnings.Add($"dòng {i + 1}: '{tokens[k]}' không phải dạng khoá=giá trị, bỏ qua.");
                    continue;
                }
                pair.Add((tokens[k][..eq].Trim(), tokens[k][(eq + 1)..].Trim()));
            }

            switch (section)
            {
                case "KIEUCHU":
                    profile.ThemKieuChu(ten, pair, i + 1);
                    break;
                case "KIEUKICHTHUOC":
                    profile.ThemKieuKichThuoc(ten, pair, i + 1);
                    break;
                // Anything that is neither text style nor dim style, which after the TUYCHON check
                // means the layer group, goes to ThemLop.
                default:
                    profile.ThemLop(ten, pair, i + 1);
                    break;
            }
        }
        return profile;
    }

    private void DocTuyChon(string body, int soDong)
    {
        var eq = body.IndexOf('=');
        if (eq <= 0) { ParseWarnings.Add($"dòng {soDong}: tuỳ chọn '{body}' phải là dạng khoá=giá trị."); return; }

        // Option keys are only upper-cased, not passed through Chuan, so "TH UA" or "THU_A" are
        // not recognised here.
        var khoa = body[..eq].Trim().ToUpperInvariant();
        var gia = body[(eq + 1)..].Trim().ToUpperInvariant();
        switch (khoa)
        {
            case "THUA" or "EXTRA":
                // Any value outside the listed truthy words turns reporting off, including
                // misspellings; no warning is given for them.
                ReportExtras = gia is "BAO" or "CO" or "YES" or "TRUE" or "1" or "REPORT";
                break;
            default:
                ParseWarnings.Add($"dòng {soDong}: không hiểu tuỳ chọn '{khoa}'.");
                break;
        }
    }

    private void ThemLop(string ten, List<(string Key, string Value)> tt, int soDong)
    {
        var rule = new LayerRule { Name = ten };
        foreach (var (khoa, giaTri) in tt)
        {
            // Keys are matched after Chuan, so "Kieu net", "KIEU_NET" and "kieunet" all hit the
            // linetype case.
            switch (Chuan(khoa))
            {
                case "MAU" or "COLOR":
                    // A colour that fails to parse leaves ColorIndex null, meaning the layer's
                    // colour is not checked at all rather than checked against a default.
                    if (TryParseColor(giaTri, out var aci)) rule.ColorIndex = aci;
                    else ParseWarnings.Add($"dòng {soDong}: không nhận diện màu '{giaTri}' của lớp '{ten}'.");
                    break;
                case "NET" or "LTYPE" or "LINETYPE" or "KIEUNET":
                    rule.Linetype = giaTri;
                    break;
                case "DAY" or "BEDAY" or "LINEWEIGHT" or "LW":
                    if (TryNum(giaTri, out var lw)) rule.LineweightMm = lw;
                    else ParseWarnings.Add($"dòng {soDong}: bề dày '{giaTri}' của lớp '{ten}' không phải số.");
                    break;
                default:
                    ParseWarnings.Add($"dòng {soDong}: lớp '{ten}' có khoá lạ '{khoa}'.");
                    break;
            }
        }
        // A later line with the same name (case-insensitive) replaces the whole earlier rule; keys
        // are not merged across lines.
        Layers[ten] = rule;
    }

    private void ThemKieuChu(string ten, List<(string Key, string Value)> tt, int soDong)
    {
        var rule = new TextStyleRule { Name = ten };
        foreach (var (khoa, giaTri) in tt)
        {
            switch (Chuan(khoa))
            {
                case "FONT" or "PHONG" or "FONTNAME":
                    rule.FontName = giaTri;
                    break;
                case "CAO" or "HEIGHT" or "CHIEUCAO":
                    if (TryNum(giaTri, out var cao)) rule.HeightMm = cao;
                    else ParseWarnings.Add($"dòng {soDong}: chiều cao '{giaTri}' của kiểu chữ '{ten}' không phải số.");
                    break;
                default:
                    ParseWarnings.Add($"dòng {soDong}: kiểu chữ '{ten}' có khoá lạ '{khoa}'.");
                    break;
            }
        }
        TextStyles[ten] = rule;
    }

    private void ThemKieuKichThuoc(string ten, List<(string Key, string Value)> tt, int soDong)
    {
        var rule = new DimStyleRule { Name = ten };
        foreach (var (khoa, giaTri) in tt)
        {
            switch (Chuan(khoa))
            {
                case "CAO" or "HEIGHT" or "CAOCHU" or "TEXTHEIGHT":
                    if (TryNum(giaTri, out var cao)) rule.TextHeightMm = cao;
                    else ParseWarnings.Add($"dòng {soDong}: chiều cao chữ '{giaTri}' của kiểu '{ten}' không phải số.");
                    break;
                case "MUITEN" or "ARROW" or "ARROWSIZE":
                    if (TryNum(giaTri, out var mui)) rule.ArrowSizeMm = mui;
                    else ParseWarnings.Add($"dòng {soDong}: cỡ mũi tên '{giaTri}' của kiểu '{ten}' không phải số.");
                    break;
                default:
                    ParseWarnings.Add($"dòng {soDong}: kiểu kích thước '{ten}' có khoá lạ '{khoa}'.");
                    break;
            }
        }
        DimStyles[ten] = rule;
    }

    /// <summary>
    /// Example: " Xanh_La " gives "XANHLA". The same normalisation is applied to group names, keys
    /// and colour names.
    /// </summary>
    private static string Chuan(string token) =>
        token.Trim().ToUpperInvariant().Replace(" ", "").Replace("_", "");

    private static string ResolveSection(string token, string fallback)
    {
        switch (Chuan(token))
        {
            case "LAYER" or "LOPVE" or "LAYERS" or "LOP": return "LOP";
            case "STYLE" or "STYLES" or "TEXTSTYLE" or "TEXTSTYLES" or "KIEUCHU": return "KIEUCHU";
            case "DIMSTYLES" or "KICHTHUOC" or "DIMSTYLE" or "KIEUKICHTHUOC": return "KIEUKICHTHUOC";
            case "OPTION" or "OPTIONS" or "TUYCHON": return "TUYCHON";
            default: return fallback;
        }
    }

    /// <summary>
    /// Màu chấp nhận: tên tiếng Việt không dấu (DO, VANG, XANH LA, LUC, XANH LO,
    /// LAM, XANH, XANH DUONG, HONG, TIM, DEN, TRANG, THEO LOP), hoặc cách viết mà
    /// <see cref="AciColor.TryParse"/> nhận.
    /// </summary>
    public static bool TryParseColor(string raw, out int aci)
    {
        // 256 is assigned first so aci holds a defined value even if both parse paths fail.
        aci = 256;
        var token = Chuan(raw);
        int? quen = token switch
        {
            "DO" => 1,
            "VANG" => 2,
            "XANHLA" or "LUC" => 3,
            "XANHLO" or "LAM" => 4,
            "XANH" or "XANHDUONG" => 5,
            "HONG" or "TIM" => 6,
            "DEN" or "TRANG" => 7,
            "THEOLOP" => 256,
            _ => null
        };
        if (quen is not null) { aci = quen.Value; return true; }
        // The raw text, not the normalised token, goes to AciColor.TryParse, so its own format
        // rules apply.
        return AciColor.TryParse(raw.Trim(), out aci, out _);
    }

    /// <summary>
    /// Invariant culture is tried first so "2.5" reads the same everywhere; current culture is a
    /// second chance for "2,5". A comma decimal can only reach here if it is not split off as a
    /// token, which the comma split prevents.
    /// </summary>
    private static bool TryNum(string raw, out double value) =>
        double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        || double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
}

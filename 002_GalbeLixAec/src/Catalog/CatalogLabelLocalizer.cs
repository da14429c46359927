using System.Text.RegularExpressions;

namespace GalbeLix.Aec.Catalog;

/// <summary>Nhãn công cụ thư viện theo ngôn ngữ, và đoán ngôn ngữ của chữ người dùng gõ.</summary>
public static class CatalogLabelLocalizer
{
    private const string ChuViet = "ăâđêôơưĂÂĐÊÔƠƯạảấầẩẫậắằẳẵặẹẻẽếềểễệỉịọỏốồổỗộớờởỡợụủứừửữựỳỵỷỹ";

    /// <summary>
    /// Mã ngôn ngữ đoán theo chữ viết: chữ Việt có dấu → "vi", Hán → "zh-Hans", kana → "ja", Hangul → "ko",
    /// Kirin → "ru", Ả Rập → "ar", Devanagari → "hi", Thái → "th". Chỉ chữ Latin trơn thì không đoán (null).
    /// </summary>
    public static string? DetectLanguage(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        foreach (var c in text)
        {
            if (ChuViet.Contains(char.ToLowerInvariant(c)) || ChuViet.Contains(c)) return "vi";
            if (c is >= '\u3040' and <= '\u30FF') return "ja";
            if (c is >= '\uAC00' and <= '\uD7AF') return "ko";
            if (c is >= '\u4E00' and <= '\u9FFF') return "zh-Hans";
            if (c is >= '\u0400' and <= '\u04FF') return "ru";
            if (c is >= '\u0600' and <= '\u06FF') return "ar";
            if (c is >= '\u0900' and <= '\u097F') return "hi";
            if (c is >= '\u0E00' and <= '\u0E7F') return "th";
        }
        return null;
    }

    /// <summary>
    /// Nhãn của công cụ: tiếng Việt dùng Caption của thư viện; ngôn ngữ khác dùng LabelKey viết thành chữ
    /// (ví dụ "spiral_stair" → "Spiral stair") kèm kích thước ở cuối Caption; không có khoá thì giữ Caption.
    /// </summary>
    public static string ToolCaption(PaletteToolDto tool, ArchitectureCatalog catalog, string? languageCode)
    {
        var lang = languageCode ?? ArchitectureContent.UiLanguage;
        var caption = string.IsNullOrWhiteSpace(tool.Caption) ? tool.Tag : tool.Caption;
        var key = tool.LabelKey;
        if (string.IsNullOrWhiteSpace(key) && tool.Tag.StartsWith("INSERT|", StringComparison.OrdinalIgnoreCase))
            key = catalog.TimKhoi(tool.Tag[7..])?.LabelKey;
        if (string.Equals(lang, "vi", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(key)) return caption;
        var chu = key.StartsWith("cat_", StringComparison.Ordinal) ? key[4..] : key;
        chu = char.ToUpperInvariant(chu[0]) + chu[1..].Replace('_', ' ');
        var co = Regex.Match(caption, @"\d[\d×x.,]*\s*$");
        return co.Success ? chu + " " + co.Value.Trim() : chu;
    }
}

using System.Globalization;
using System.Text;

namespace GalbeLix.Core.Assist;

/// <summary>Chuẩn hoá câu gõ trước khi so khớp.</summary>
public static class TextNormalizer
{
    /// <summary>Gộp mọi dãy khoảng trắng (cả xuống dòng) thành một dấu cách, bỏ hai đầu.</summary>
    public static string CollapseSpaces(string? text)
    {
        var sb = new StringBuilder();
        foreach (var ch in (text ?? "").Trim())
        {
            if (!char.IsWhiteSpace(ch)) sb.Append(ch);
            else if (sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Dạng so khớp: chữ thường, bỏ dấu tiếng Việt (đ → d), "×" → "x", khoảng trắng gộp lại.
    /// Dấu chỉ bỏ trên chữ Latin, nên chữ của các hệ viết khác giữ nguyên.
    /// </summary>
    public static string NormalizeForMatch(string? text)
    {
        var sb = new StringBuilder();
        bool sauLatin = false;
        foreach (var ch in CollapseSpaces(text).ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark && sauLatin) continue;
            sauLatin = ch is >= 'a' and <= 'z';
            sb.Append(ch switch { 'đ' => 'd', '×' => 'x', _ => ch });
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}

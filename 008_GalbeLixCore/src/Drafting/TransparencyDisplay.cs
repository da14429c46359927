using System.Globalization;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Định dạng / phân tích giá trị <c>CETRANSPARENCY</c>:
/// -1 = BYLAYER, -2 = BYBLOCK, 0–90 = phần trăm trong suốt.
/// </summary>
public static class TransparencyDisplay
{
    public const int CeTransparencyByLayer = -1;
    public const int CeTransparencyByBlock = -2;

    /// <summary>Định dạng hiển thị (BYLAYER/BYBLOCK/n%).</summary>
    public static string FormatCeTransparency(int ceTransparency) => ceTransparency switch
    {
        CeTransparencyByBlock => "BYBLOCK",
        CeTransparencyByLayer => "BYLAYER",
        _ => $"{ceTransparency}%",
    };

    /// <summary>
    /// Phân tích tham số TRANSPARENCY phía người dùng: chấp nhận "BYLAYER", "BYBLOCK" hay 0–90 (%, dấu
    /// % tuỳ chọn). Trả false kèm thông báo lỗi khi đầu vào không hợp lệ.
    /// </summary>
    public static bool TryParseCeTransparency(string input, out int ceTransparency, out string? error)
    {
        // The default is BYLAYER, so the out value is defined on every failure path.
        ceTransparency = CeTransparencyByLayer;
        error = null;

        // All trailing percent signs are removed before matching, so "50%" parses as 50 and
        // "BYLAYER%" as BYLAYER.
        string trimmed = input.Trim().TrimEnd('%');
        if (string.IsNullOrEmpty(trimmed))
        {
            error = "CETRANSPARENCY: giá trị rỗng.";
            return false;
        }

        if (trimmed.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
        {
            ceTransparency = CeTransparencyByLayer;
            return true;
        }

        if (trimmed.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
        {
            ceTransparency = CeTransparencyByBlock;
            return true;
        }

        // Numeric -1 and -2 are accepted as BYLAYER and BYBLOCK; anything else outside 0–90, e.g.
        // 95 or "abc", fails.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out ceTransparency)
            || ceTransparency is not (CeTransparencyByLayer or CeTransparencyByBlock or >= 0 and <= 90))
        {
            error = $"CETRANSPARENCY: không hợp lệ '{input}'. Dùng BYLAYER (-1), BYBLOCK (-2) hoặc 0–90 (%).";
            return false;
        }

        return true;
    }
}

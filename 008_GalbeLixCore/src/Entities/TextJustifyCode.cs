namespace GalbeLix.Core.Entities;

/// <summary>
/// Mã căn chữ: chữ viết của lệnh (L/C/R theo chân chữ, M, TL..BR) và mã điểm gắn MTEXT (DXF 71):
/// 1..9 = trên/giữa/dưới × trái/giữa/phải. MTEXT không có chân chữ, nên căn theo chân chữ ghi như căn đáy.
/// </summary>
public static class TextJustifyCode
{
    /// <summary>Đọc mã căn chữ (không phân biệt hoa thường): L, C, R, M, TL, TC, TR, ML, MC, MR, BL, BC, BR.</summary>
    public static bool TryParse(string? code, out TextJustify justify, out TextVerticalJustify vertical)
    {
        justify = TextJustify.Left;
        vertical = TextVerticalJustify.Baseline;
        var s = (code ?? "").Trim().ToUpperInvariant();
        if (s is "L" or "C" or "R") { justify = Ngang(s[0]); return true; }
        if (s == "M") { (justify, vertical) = (TextJustify.Center, TextVerticalJustify.Middle); return true; }
        if (s.Length != 2 || "TMB".IndexOf(s[0]) < 0 || "LCR".IndexOf(s[1]) < 0) return false;
        vertical = s[0] switch { 'T' => TextVerticalJustify.Top, 'M' => TextVerticalJustify.Middle, _ => TextVerticalJustify.Bottom };
        justify = Ngang(s[1]);
        return true;
    }

    private static TextJustify Ngang(char c) => c switch { 'C' => TextJustify.Center, 'R' => TextJustify.Right, _ => TextJustify.Left };

    /// <summary>Mã viết của một cách căn: L/C/R khi theo chân chữ, không thì hai chữ (TL, MC, BR ...).</summary>
    public static string Of(TextJustify justify, TextVerticalJustify vertical)
    {
        char ngang = justify switch { TextJustify.Center => 'C', TextJustify.Right => 'R', _ => 'L' };
        return vertical switch
        {
            TextVerticalJustify.Top => "T" + ngang,
            TextVerticalJustify.Middle => "M" + ngang,
            TextVerticalJustify.Bottom => "B" + ngang,
            _ => ngang.ToString(),
        };
    }

    public static (TextJustify Ngang, TextVerticalJustify Doc) FromAttachmentPoint(int code)
    {
        if (code is < 1 or > 9) code = 1;
        int hang = (code - 1) / 3, cot = (code - 1) % 3;
        var doc = hang switch { 0 => TextVerticalJustify.Top, 1 => TextVerticalJustify.Middle, _ => TextVerticalJustify.Bottom };
        return ((TextJustify)cot, doc);
    }

    public static int ToAttachmentPoint(TextJustify ngang, TextVerticalJustify doc)
    {
        int hang = doc switch { TextVerticalJustify.Top => 0, TextVerticalJustify.Middle => 1, _ => 2 };
        int cot = ngang switch { TextJustify.Center => 1, TextJustify.Right => 2, _ => 0 };
        return hang * 3 + cot + 1;
    }
}

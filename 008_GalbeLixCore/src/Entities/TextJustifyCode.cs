namespace GalbeLix.Core.Entities;

/// <summary>
/// Mã điểm gắn MTEXT (DXF 71): 1..9 = trên/giữa/dưới × trái/giữa/phải. MTEXT không có chân chữ,
/// nên căn theo chân chữ ghi như căn đáy.
/// </summary>
public static class TextJustifyCode
{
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

    /// <summary>Mã dòng lệnh TEXT/JUSTIFYTEXT: L, C, R, M, TL … BR, hoặc LEFT, CENTER, RIGHT, MIDDLE.</summary>
    public static bool TryParse(string? code, out TextJustify justify, out TextVerticalJustify vertical)
    {
        justify = TextJustify.Left;
        vertical = TextVerticalJustify.Baseline;
        var k = (code ?? "").Trim().ToUpperInvariant();
        switch (k)
        {
            case "L" or "LEFT": return true;
            case "C" or "CENTER": justify = TextJustify.Center; return true;
            case "R" or "RIGHT": justify = TextJustify.Right; return true;
            case "M" or "MIDDLE": justify = TextJustify.Center; vertical = TextVerticalJustify.Middle; return true;
        }
        if (k.Length != 2 || "TMB".IndexOf(k[0]) < 0 || "LCR".IndexOf(k[1]) < 0) return false;
        vertical = k[0] switch { 'T' => TextVerticalJustify.Top, 'M' => TextVerticalJustify.Middle, _ => TextVerticalJustify.Bottom };
        justify = k[1] switch { 'L' => TextJustify.Left, 'C' => TextJustify.Center, _ => TextJustify.Right };
        return true;
    }

    /// <summary>Mã ngắn của cặp căn: chân chữ → L/C/R, còn lại hai chữ (TL, MC, BR …).</summary>
    public static string Of(TextJustify justify, TextVerticalJustify vertical)
    {
        var ngang = justify switch { TextJustify.Center => "C", TextJustify.Right => "R", _ => "L" };
        return vertical switch
        {
            TextVerticalJustify.Top => "T" + ngang,
            TextVerticalJustify.Middle => "M" + ngang,
            TextVerticalJustify.Bottom => "B" + ngang,
            _ => ngang,
        };
    }
}

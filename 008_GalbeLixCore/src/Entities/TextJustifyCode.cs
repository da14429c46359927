namespace GalbeLix.Core.Entities;

/// <summary>
/// Mã căn chữ kiểu dòng lệnh TEXT/JUSTIFYTEXT (L, C, R, M, TL … BR, hoặc tên đầy đủ LEFT, CENTER, RIGHT,
/// MIDDLE) và điểm gắn MText 1–9 (1 trên-trái … 9 dưới-phải) ↔ cặp căn ngang/căn đứng.
/// </summary>
public static class TextJustifyCode
{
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
        if (k.Length != 2) return false;
        TextVerticalJustify? doc = k[0] switch
        {
            'T' => TextVerticalJustify.Top, 'M' => TextVerticalJustify.Middle, 'B' => TextVerticalJustify.Bottom, _ => null,
        };
        TextJustify? ngang = k[1] switch
        {
            'L' => TextJustify.Left, 'C' => TextJustify.Center, 'R' => TextJustify.Right, _ => null,
        };
        if (doc is null || ngang is null) return false;
        (justify, vertical) = (ngang.Value, doc.Value);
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

    /// <summary>Điểm gắn MText 1–9 → cặp căn; ngoài khoảng coi như 1 (trên-trái).</summary>
    public static (TextJustify, TextVerticalJustify) FromAttachmentPoint(int attachmentPoint)
    {
        int i = attachmentPoint is >= 1 and <= 9 ? attachmentPoint - 1 : 0;
        var doc = (i / 3) switch { 0 => TextVerticalJustify.Top, 1 => TextVerticalJustify.Middle, _ => TextVerticalJustify.Bottom };
        var ngang = (i % 3) switch { 0 => TextJustify.Left, 1 => TextJustify.Center, _ => TextJustify.Right };
        return (ngang, doc);
    }

    /// <summary>Cặp căn → điểm gắn MText 1–9; chân chữ tính như đáy.</summary>
    public static int ToAttachmentPoint(TextJustify justify, TextVerticalJustify vertical)
    {
        int hang = vertical switch { TextVerticalJustify.Top => 0, TextVerticalJustify.Middle => 1, _ => 2 };
        int cot = justify switch { TextJustify.Center => 1, TextJustify.Right => 2, _ => 0 };
        return hang * 3 + cot + 1;
    }
}

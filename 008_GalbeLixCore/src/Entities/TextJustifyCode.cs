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
}

/*
 * Builds the coordinate flip used to draw mirrored text, and remaps justification to match that
 * flip. Tao turns mirror flags, horizontal justification, natural width and text height into a
 * scale-and-offset map, which Ap then applies to each point.
 */
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Text;

/// <summary>Phép chiếu lật chữ: lật theo trục nào, tại đâu.</summary>
public readonly record struct TextMirrorMap(double ScaleX, double ScaleY, double OffsetX, double OffsetY)
{
    public static readonly TextMirrorMap KhongLat = new(1, 1, 0, 0);
    /// <summary>
    /// This is true only when neither axis is flipped, as in KhongLat.
    /// </summary>
    public bool Trong => ScaleX > 0 && ScaleY > 0;
    public Geometry.Vec2 Ap(Geometry.Vec2 p) => new(OffsetX + ScaleX * p.X, OffsetY + ScaleY * p.Y);

    public static TextMirrorMap Tao(TextMirror co, TextJustify canhNgang, double beRongTuNhien,
                                    double caoChu, double sauKhoi = 0)
    {
        if (co == TextMirror.None) return KhongLat;
        double sx = 1, tx = 0, sy = 1, ty = 0;
        if (co.HasFlag(TextMirror.Backward))
        {
            double mep = -CadText.HorizontalAnchorOffset(canhNgang, beRongTuNhien);
            // Reflects x inside the text box: with its left edge at mep and width w, x maps to
            // 2·mep + w − x. For example, with mep 0 and width 10, x = 2 maps to 8.
            sx = -1; tx = 2 * mep + beRongTuNhien;
        }
        // Here y = 0 maps to caoChu − sauKhoi.
        if (co.HasFlag(TextMirror.UpsideDown)) { sy = -1; ty = caoChu - sauKhoi; }
        return new(sx, sy, tx, ty);
    }
}

/// <summary>Quy đổi canh lề khi lật.</summary>
public static class TextMirrorCanhLe
{
    public static (TextJustify ngang, TextVerticalJustify doc) DoiTheoCoLat(
        TextMirror co, TextJustify ngang, TextVerticalJustify doc)
    {
        if (co.HasFlag(TextMirror.Backward))
            ngang = ngang switch
            {
                TextJustify.Left => TextJustify.Right,
                TextJustify.Right => TextJustify.Left,
                _ => ngang,
            };
        if (co.HasFlag(TextMirror.UpsideDown))
            doc = doc switch
            {
                TextVerticalJustify.Top => TextVerticalJustify.Baseline,
                TextVerticalJustify.Bottom => TextVerticalJustify.Top,
                TextVerticalJustify.Baseline => TextVerticalJustify.Top,
                _ => doc,
            };
        return (ngang, doc);
    }
}

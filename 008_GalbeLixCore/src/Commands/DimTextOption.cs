using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Hop thoai <b>Dim Text</b> tren dong lenh: <c>text/t</c> doi chu kich thuoc (<i>&lt;&gt;</i> = do),
/// <c>a</c> doi goc chu kich thuoc — gop mot cho.
/// </summary>
public sealed class DimTextOption
{
    /// <summary>
    /// Tracks which answer the next input line supplies. None means the line is checked for option
    /// keywords.
    /// </summary>
    private enum Ask { None, Text, Angle }
    private Ask _ask = Ask.None;

    /// <summary>Chu ghi de doi hoi; null = dung gia tri do.</summary>
    public string? TextOverride { get; private set; }

    /// <summary>Goc xoay chu kich thuoc (°), 0 = theo phuong duong do.</summary>
    public double TextAngleDeg { get; private set; }

    /// <summary>Dang cho nhap giua chung.</summary>
    public bool Awaiting => _ask != Ask.None;

    /// <summary>Goi moi lan vao lenh — khong de tra loi con sot tu lan truoc.</summary>
    public void Reset()
    {
        // All three fields are cleared so an override or angle from the previous run does not
        // carry over.
        _ask = Ask.None;
        TextOverride = null;
        TextAngleDeg = 0;
    }

    /// <summary>
    /// M is also matched in Handle and behaves the same as T.
    /// </summary>
    public const string Options = "M=sửa chữ/T=chữ/A=góc chữ";

    /// <summary>
    /// Xu ly mot dong nhap. <see cref="DimOptionResult.NotMine"/> khi day khong phai lua chon chu.
    /// </summary>
    public DimOptionResult Handle(string input, CommandContext ctx, string commandName, out string prompt)
    {
        prompt = "";
        string t = (input ?? "").Trim();
        switch (_ask)
        {
            case Ask.Text:
                _ask = Ask.None;
                // An empty reply clears the override, so the measured value is shown.
                TextOverride = t.Length == 0 ? null : t;  // Enter = dung lai tri so do
                ctx.Msg(commandName + (TextOverride == null
                    ? ": dùng lại trị số đo."
                    : $": chữ kích thước = \"{TextOverride}\"."));
                return DimOptionResult.Done;

            case Ask.Angle:
                // A non-numeric angle keeps _ask as Angle and returns the prompt again, so the
                // user stays in angle entry.
                if (!NumberInput.TryParse(t, out double ang))
                { ctx.Msg(commandName + ": góc chữ phải là số."); prompt = "Góc chữ kích thước:"; return DimOptionResult.AskMore; }
                _ask = Ask.None;
                TextAngleDeg = ang;
                return DimOptionResult.Done;
        }

        if (Is(t, "M", "MTEXT") || Is(t, "T", "TEXT"))
        {
            _ask = Ask.Text;
            prompt = "Nhập chữ kích thước (Enter để dùng trị số đo):";
            return DimOptionResult.AskMore;
        }
        if (Is(t, "A", "ANGLE"))
        {
            _ask = Ask.Angle;
            prompt = "Góc chữ kích thước:";
            return DimOptionResult.AskMore;
        }
        // NotMine tells the caller the line is not a text option so it can handle the input
        // itself.
        return DimOptionResult.NotMine;
    }

    /// <summary>Gan lua chon vao dim.</summary>
    public void ApplyTo(CadDimension dim)
    {
        // TextOverride is always assigned, so a null here clears any earlier override on the
        // dimension.
        dim.TextOverride = TextOverride;
        // A zero angle, within 1e-9, writes nothing, so an existing textangle override on the
        // dimension is left in place.
        if (System.Math.Abs(TextAngleDeg) > 1e-9)
            dim.StyleOverrides["textangle"] =
                TextAngleDeg.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool Is(string t, string letter, string word)
        => t.Equals(letter, System.StringComparison.OrdinalIgnoreCase)
        || t.Equals(word, System.StringComparison.OrdinalIgnoreCase);
}

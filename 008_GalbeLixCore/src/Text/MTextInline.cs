namespace GalbeLix.Core.Text;

/// <summary>
/// Superscript and subscript both draw at 0.7 of normal size. Offsets are signed, so Super's
/// positive value raises and Sub's negative value lowers.
/// </summary>
public static class MTextBaselineGeometry
{
    public static double TiLeCo(MTextBaseline b) => b == MTextBaseline.Normal ? 1.0 : 0.7;
    public static double DichLen(MTextBaseline b) => b switch
    {
        MTextBaseline.Super => 0.35,
        MTextBaseline.Sub => -0.12,
        _ => 0.0,
    };
}

/// <summary>Kiểu chữ cục bộ của một đoạn chữ.</summary>
public sealed record MTextRunStyle
{
    public string? Font { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public double? HeightMm { get; init; }                // null → cao gốc của MTEXT
    public bool Underline { get; init; }
    public bool Overline { get; init; }
    public bool Strike { get; init; }
    public int? Aci { get; init; }
    public int? Rgb { get; init; }
    public MTextBaseline Baseline { get; init; }          // bình thường / trên / dưới
    public double ObliqueDeg { get; init; }               // nghiêng biến dạng \Q (độ)
    public double Tracking { get; init; } = 1;            // giãn/co chữ \T
    public double Width { get; init; } = 1;               // giãn/nén chữ \W
    public MTextStack Stack { get; init; } = MTextStack.None;   // cụm xếp chồng \S
    /// <summary>
    /// This uses record value equality. Any field that differs from a fresh instance, including
    /// Tracking or Width other than 1, makes it false.
    /// </summary>
    public bool IsDefault => Equals(Default);
    public static readonly MTextRunStyle Default = new();
}

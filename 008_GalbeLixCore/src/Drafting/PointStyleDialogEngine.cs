using System.Globalization;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Portable logic of the Point Object Display dialog:
/// - The grid has 20 tile slots (4 rows × 5 columns).
/// - Size is interpreted by sign:
///   - <c>0</c> → default 5% of viewport height.
///   - <c>&lt; 0</c> → % of viewport height, absolute |value|.
///   - <c>&gt; 0</c> → world units (mm), absolute.
/// </summary>
public static class PointStyleDialogEngine
{
    /// <summary>
    /// Ordered list of styles for the 4×5 grid (row 0 = first 5). Custom PDMODE values may sit outside this list; the grid then has no highlighted tile.
    /// First row: base 0 … base 4. Second row: 32+0 … 32+4 (circle around each base).
    /// Third row: 64+0 … 64+4 (square around each base). Fourth row: 96+0 … 96+4 (circle and square).
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<int> Modes =
    [
        0,  1,  2,  3,  4,
        32, 33, 34, 35, 36,
        64, 65, 66, 67, 68,
        96, 97, 98, 99, 100,
    ];

    /// <summary>
    /// Tile index i sits at row i / Columns and column i % Columns, so 67 at index 13 is row 2,
    /// column 3.
    /// </summary>
    public const int Columns = 5;

    public const double DefaultPercent = 5.0;

    /// <summary>Size 0 → 5 % default. Sign conveys relative (true) vs absolute (false). Values with |v| &gt; 0 keep that mode.</summary>
    public static (double magnitude, bool relative) FromPdSize(double pdSize)
    {
        // Zero comes back as a relative 5, so reopening and confirming the dialog stores -5 rather
        // than 0.
        if (pdSize == 0) return (5.0, true);
        if (pdSize < 0) return (-pdSize, true);
        return (pdSize, false);
    }

    /// <summary>Format the size field text for a given pdSize.</summary>
    public static string FormatSize(double pdSize)
    {
        var (mag, _) = FromPdSize(pdSize);
        // Size 0 shows four fixed decimals ("5.0000"). Other sizes drop trailing zeros, so -2.5
        // shows as "2.5".
        return pdSize == 0
            ? mag.ToString("0.0000", CultureInfo.CurrentCulture)
            : mag.ToString("0.####", CultureInfo.CurrentCulture);
    }

    /// <summary>Encode the size + relative flag back into a pdSize value (sign convention).</summary>
    public static double ToPdSize(double value, bool relative) => relative ? -value : value;

    /// <summary>
    /// Parse the size input (current culture, then invariant). Empty, non-finite,
    /// negative or zero input is rejected.
    /// </summary>
    public static bool TryParseSize(string? text, out double value)
    {
        value = 0;
        string? raw = (text ?? "").Trim();
        if (raw.Length == 0) return false;
        // Current culture is tried first. The invariant fallback lets "2.5" parse where the
        // decimal separator is a comma.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
            && !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            return false;
        // Zero cannot be typed to mean the default. The sign comes only from the relative flag.
        if (!double.IsFinite(v) || v <= 0) return false;
        value = v;
        return true;
    }

    /// <summary>
    /// "Chốt" — combine the selected mode tile and the size field into the new pdMode + pdSize. Validation:
    /// - <paramref name="pdMode"/> must be a valid display mode (<see cref="PointDisplay.IsValidPdMode"/>).
    /// - Size must be a positive finite number.
    /// </summary>
    public static bool TryChot(int pdMode, string? sizeText, bool relative, out int mode, out double pdSize)
    {
        // mode echoes the input even on failure, and pdSize stays 0 unless this returns true.
        mode = pdMode;
        pdSize = 0;
        if (!PointDisplay.IsValidPdMode(pdMode)) return false;
        if (!TryParseSize(sizeText, out var absValue)) return false;
        pdSize = ToPdSize(absValue, relative);
        return true;
    }
}

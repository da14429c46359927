namespace GalbeLix.Aec.Commands;

/// <summary>
/// SLABEDIT's reply reader: "120", "120 C0", "120 C-50", "C0"...
/// <para/>Thickness (mm, ≥ 1) and/or the floor-level "C..." part. Either part
/// may be missing (a bare "C0" changes the level only). For the level part:
/// 0 = top flush with the storey level, positive = slab raised,
/// negative = slab dropped.
/// </summary>
internal static class SlabParamParser
{
    public static bool TryParse(string? text, out double? day, out double? cot)
    {
        day = null; cot = null;
        // Empty pieces are dropped.
        foreach (var part in TachPhan(text))
        {
            var t = part.Trim();
            if (t.Length == 0) continue;
            bool laCot = t.StartsWith("C", StringComparison.OrdinalIgnoreCase);
            bool laDay = t.StartsWith("D", StringComparison.OrdinalIgnoreCase);
            // A leading "D" marks the thickness part ("D100").
            string body = laCot || laDay ? t[1..] : t;
            // Unparseable parts are skipped rather than failing the whole reply.
            if (!TryDouble(body, out var v)) continue;
            if (laCot) cot = v;
            else if (v >= 1) day = v;
        }
        return day.HasValue || cot.HasValue;
    }

    /// <summary>
    /// Parts are separated by spaces, semicolons or commas, but a comma between digits is a decimal
    /// comma and stays inside its part ("120,5 C0" gives "120,5" and "C0").
    /// </summary>
    public static string[] TachPhan(string? text)
        => System.Text.RegularExpressions.Regex.Split(text ?? "", @"[ ;]+|(?<!\d),|,(?!\d)");

    /// <summary>
    /// Invariant culture is tried first so "1.5" always works; the current culture is the fallback
    /// for local decimal commas.
    /// </summary>
    public static bool TryDouble(string? text, out double value)
        => double.TryParse((text ?? "").Trim(),
               System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out value)
        || double.TryParse((text ?? "").Trim(),
               System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.CurrentCulture, out value);
}

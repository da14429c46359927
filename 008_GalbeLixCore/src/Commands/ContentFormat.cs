/*
 * Formats numbers with at most four decimals in invariant culture, and parses trimmed text as a
 * double by trying the invariant culture first and then the current culture.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

public static class ContentFormat
{
    public static string Num(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static bool TryNum(string? raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var t = raw.Trim();
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }
}

using System.Globalization;

namespace GalbeLix.IO.Pdf;

/// <summary>
/// Định dạng số bất biến văn hóa (dấu chấm thập phân) cho đầu ra plot.
/// </summary>
internal static class PlotNumbers
{
    /// <summary>
    /// Any format other than RoundTrip or Integer, including ThreeDecimals, falls back to at most
    /// three decimals, trailing zeros dropped.
    /// </summary>
    public static string Format(double value, PlotNumberFormat format) => format switch
    {
        PlotNumberFormat.RoundTrip => value.ToString(CultureInfo.InvariantCulture),
        PlotNumberFormat.Integer => value.ToString("0", CultureInfo.InvariantCulture),
        _ => value.ToString("0.###", CultureInfo.InvariantCulture),
    };
}

// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using System.Globalization;

namespace ACadSharp;

/// <summary>Group codes named by the callers.</summary>
public enum DxfCode
{
    Real = 40,
}

/// <summary>A group code with its value, written as the code in group 70 then the value under the code.</summary>
public sealed class DxfValuePair(DxfCode code, object value)
{
    public DxfCode Code { get; } = code;
    public object Value { get; } = value;
}

/// <summary>How a value of each group code range is written and read.</summary>
internal static class DxfCodes
{
    public static bool IsReal(int c) => c is >= 10 and <= 59 or >= 110 and <= 149 or >= 210 and <= 239 or >= 460 and <= 469 or >= 1010 and <= 1059;
    public static bool IsInt(int c) => c is >= 60 and <= 99 or >= 160 and <= 179 or >= 270 and <= 299 or >= 370 and <= 389
        or >= 400 and <= 409 or >= 420 and <= 429 or >= 440 and <= 459 or >= 1060 and <= 1071;

    public static string Format(object v) => v switch
    {
        double d => IO.DxfMap.Real(d),
        float f => IO.DxfMap.Real(f),
        bool b => b ? "1" : "0",
        CadObject o => IO.DxfMap.Hex(o.Handle),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v?.ToString() ?? "",
    };

    public static object Parse(int c, string v)
    {
        if (IsReal(c) && double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        if (IsInt(c) && long.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
            return c is >= 60 and <= 79 or >= 170 and <= 179 or >= 270 and <= 289 or 1070 ? (short)l : c is >= 290 and <= 299 ? l != 0 : (object)(int)l;
        return v;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalbeLix.Core.Document;

public readonly record struct PlotRgb(byte R, byte G, byte B)
{
    public static PlotRgb Black => new(0, 0, 0);

    public string ToHex() => string.Create(CultureInfo.InvariantCulture, $"#{R:X2}{G:X2}{B:X2}");

    public static bool TryParseHex(string? s, out PlotRgb rgb)
    {
        rgb = Black;
        // Any leading '#' characters are optional. On any failure rgb stays Black.
        string hex = (s ?? "").Trim().TrimStart('#');
        if (hex.Length != 6)
        {
            return false;
        }

        // Gan runs only after all three bytes parse, so rgb is never partly assigned.
        return byte.TryParse(hex.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r)
            && byte.TryParse(hex.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g)
            && byte.TryParse(hex.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b)
            && Gan(out rgb, r, g, b);
    }

    /// <summary>Gán kết quả trong chuỗi <c>&amp;&amp;</c>, luôn trả true.</summary>
    private static bool Gan(out PlotRgb rgb, byte r, byte g, byte b)
    {
        rgb = new PlotRgb(r, g, b);
        return true;
    }

    public override string ToString() => ToHex();
}

/// <summary>Một dòng của bảng kiểu in, theo chỉ số màu.</summary>
public sealed class PlotStyleEntry
{
    /// <summary>Nét 0 ⇒ dùng nét của đối tượng.</summary>
    public const double UseObjectLineweight = 0.0;

    /// <summary>null ⇒ màu của đối tượng trong bản vẽ.</summary>
    public PlotRgb? PlotColor { get; set; }

    public double LineweightMm { get; set; }

    public PlotLinetype Linetype { get; set; }

    public PlotStyleEntry Clone() => new()
    {
        ColorIndex = ColorIndex,
        PlotColor = PlotColor,
        LineweightMm = LineweightMm,
        Linetype = Linetype,
    };

    /// <summary>
    /// The default of 1 is the lowest valid index, so a new entry passes SetEntry unchanged.
    /// </summary>
    public int ColorIndex { get; set; } = 1;
}

/// <summary>
/// Bảng kiểu in theo chỉ số màu 1–255: ánh xạ màu, nét và kiểu nét khi in.
/// </summary>
public sealed class PlotStyleTable
{
    public const int MinColorIndex = 1;
    public const int MaxColorIndex = 255;

    /// <summary>CONTRACT-001: PlotRgb(0,0,0) đen ở cả 255 chỉ số.</summary>
    public const string MonochromeName = "Đơn sắc";

    public const string ColorDependentName = "Theo màu";

    public const double NeutralLineweightMm = 0.25;

    public static bool IsValidColorIndex(int colorIndex) =>
        colorIndex is >= MinColorIndex and <= MaxColorIndex;

    public PlotStyleEntry? Lookup(int colorIndex)
    {
        // An out-of-range index returns null without touching Entries.
        return IsValidColorIndex(colorIndex) && Entries.TryGetValue(colorIndex, out PlotStyleEntry? entry) ? entry : null;
    }

    public bool TryGetEntry(int colorIndex, out PlotStyleEntry entry)
    {
        PlotStyleEntry? hit = Lookup(colorIndex);
        // On a miss the caller gets a fresh, unstored entry carrying the requested index, ready to
        // edit and pass to SetEntry.
        entry = hit ?? new PlotStyleEntry { ColorIndex = colorIndex };
        return hit is not null;
    }

    public bool SetEntry(PlotStyleEntry entry)
    {
        if (!IsValidColorIndex(entry.ColorIndex))
        {
            return false;
        }

        // This replaces any entry at that index and keeps the given instance itself.
        Entries[entry.ColorIndex] = entry;
        return true;
    }

    public string Name { get; set; } = "";

    public Dictionary<int, PlotStyleEntry> Entries { get; set; } = new();

    /// <summary>
    /// Các độ nét chuẩn (mm); xem <see cref="PlotStyleEntry.UseObjectLineweight"/>.
    /// </summary>
    public static readonly IReadOnlyList<double> StandardLineweightsMm = new[] { 0.13, 0.18, 0.25, 0.35, 0.50, 0.70, 1.00, 1.40 };

    public PlotRgb ResolvePlotColor(int colorIndex, PlotRgb objectColor) =>
        Lookup(colorIndex)?.PlotColor ?? objectColor;

    public double ResolveLineweightMm(int colorIndex, double objectLineweightMm)
    {
        PlotStyleEntry? entry = Lookup(colorIndex);
        // A lineweight of zero or below defers to the object's lineweight.
        return entry is not null && entry.LineweightMm > 0 ? entry.LineweightMm : objectLineweightMm;
    }

    public PlotLinetype ResolveLinetype(int colorIndex, PlotLinetype objectLinetype)
    {
        PlotStyleEntry? entry = Lookup(colorIndex);
        return entry is not null && entry.Linetype != PlotLinetype.UseObject ? entry.Linetype : objectLinetype;
    }

    /// <summary>
    /// Bản sao sâu: cùng tên, các dòng được sao riêng.
    /// </summary>
    public PlotStyleTable Clone()
    {
        PlotStyleTable clone = new() { Name = Name };
        foreach (KeyValuePair<int, PlotStyleEntry> pair in Entries)
        {
            // Each entry is cloned, so editing the copy leaves the source untouched. Keys come
            // from the source dictionary, not from each entry's ColorIndex.
            clone.Entries[pair.Key] = pair.Value.Clone();
        }

        return clone;
    }

    /// <summary>
    /// Đơn sắc: mọi chỉ số in đen, giữ nét và kiểu nét của đối tượng.
    /// </summary>
    public static PlotStyleTable CreateMonochrome()
    {
        PlotStyleTable t = new() { Name = MonochromeName };
        for (int i = MinColorIndex; i <= MaxColorIndex; i++)
        {
            // Only the color is forced. Lineweight 0 and UseObject keep the object's own weight
            // and linetype.
            t.Entries[i] = new PlotStyleEntry
            {
                ColorIndex = i,
                PlotColor = PlotRgb.Black,
                LineweightMm = 0,
                Linetype = PlotLinetype.UseObject,
            };
        }

        return t;
    }

    /// <summary>Theo màu: giữ màu đối tượng; chỉ số 1–10 có nét riêng, còn lại nét trung tính.</summary>
    public static PlotStyleTable CreateColorDependent()
    {
        double[] seedWidths =
        {
            0.13, 0.18, 0.35, 0.25, 0.50,
            0.70, 0.25, 0.13, 1.00, 1.40,
        };
        PlotStyleTable t = new() { Name = ColorDependentName };
        for (int i = MinColorIndex; i <= MaxColorIndex; i++)
        {
            t.Entries[i] = new PlotStyleEntry
            {
                ColorIndex = i,
                PlotColor = null,
                LineweightMm = i <= seedWidths.Length ? seedWidths[i - 1] : NeutralLineweightMm,
                Linetype = PlotLinetype.UseObject,
            };
        }

        return t;
    }

    /// <summary>
    /// Tên các bảng built-in; dùng hằng <see cref="MonochromeName"/>/<see cref="ColorDependentName"/>
    /// thay vì copy chuỗi.
    /// </summary>
    public static IReadOnlyList<string> BuiltInNames => new[] { MonochromeName, ColorDependentName };

    public static PlotStyleTable? CreateBuiltIn(string name)
    {
        // Names match case-insensitively. An unknown name returns null.
        if (string.Equals(name, MonochromeName, StringComparison.OrdinalIgnoreCase))
        {
            return CreateMonochrome();
        }

        return string.Equals(name, ColorDependentName, StringComparison.OrdinalIgnoreCase)
            ? CreateColorDependent() : null;
    }
}

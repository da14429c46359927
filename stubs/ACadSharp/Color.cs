// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp;

/// <summary>An indexed (ACI 0–256) or true (RGB) colour.</summary>
public readonly struct Color : IEquatable<Color>
{
    private readonly int _rgb; // -1 for an indexed colour

    public Color(short index) { Index = index; _rgb = -1; }
    public Color(byte r, byte g, byte b) { Index = -1; _rgb = r << 16 | g << 8 | b; }

    public static Color ByLayer => new(256);
    public static Color ByBlock => new(0);
    public short Index { get; }
    public bool IsTrueColor => _rgb >= 0;
    public bool IsByLayer => !IsTrueColor && Index == 256;
    public bool IsByBlock => !IsTrueColor && Index == 0;
    public byte R => (byte)(IsTrueColor ? _rgb >> 16 : 0);
    public byte G => (byte)(IsTrueColor ? _rgb >> 8 : 0);
    public byte B => (byte)(IsTrueColor ? _rgb : 0);
    internal int TrueColor => _rgb;

    public bool Equals(Color o) => Index == o.Index && _rgb == o._rgb;
    public override bool Equals(object? o) => o is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(Index, _rgb);
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    /// <summary>Writes groups 62 and, for a true colour, 420 (0xRRGGBB).</summary>
    internal static Color Map(IO.DxfMap m, Color c, int code = 62)
    {
        if (!m.Reading)
        {
            m.I(code, c.IsTrueColor ? 7 : c.Index);
            if (c.IsTrueColor) m.I(code + 358, c._rgb);
            return c;
        }
        short i = (short)m.I(code, 256);
        int rgb = m.I(code + 358, -1);
        return rgb >= 0 ? new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb) : new Color(i);
    }
}

/// <summary>Transparency in percent (0–90), or by layer/block.</summary>
public readonly record struct Transparency(short Value)
{
    public static Transparency ByLayer => new(-1);
    public static Transparency ByBlock => new(100);
    public static Transparency Opaque => new(0);
    public bool IsByLayer => Value == -1;
    public bool IsByBlock => Value == 100;

    /// <summary>Group 440: 0x01000000 by block, 0x02000000 | alpha otherwise; absent by layer.</summary>
    internal static Transparency Map(IO.DxfMap m, Transparency t)
    {
        if (!m.Reading)
        {
            if (!t.IsByLayer) m.I(440, t.IsByBlock ? 0x01000000 : 0x02000000 | (int)Math.Round((100 - t.Value) * 2.55));
            return t;
        }
        int v = m.I(440, int.MinValue);
        if (v == int.MinValue) return t;
        if (v == 0x01000000) return ByBlock;
        return new Transparency((short)Math.Round(100 - (v & 0xFF) / 2.55));
    }
}

/// <summary>Lineweight in hundredths of a millimetre, or a special value.</summary>
public enum LineWeightType : short
{
    ByDIPs = -4,
    Default = -3,
    ByBlock = -2,
    ByLayer = -1,
    W0 = 0,
}

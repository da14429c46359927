namespace GalbeLix.Core.Entities;

/// <summary>Cờ lật chữ (mã DXF 71): viết ngược (lật theo X) và lộn ngược (lật theo Y).</summary>
[Flags]
public enum TextMirror
{
    None = 0,
    Backward = 2,
    UpsideDown = 4,
}

namespace GalbeLix.Core.Entities;

/// <summary>Căn chữ theo chiều ngang (mã DXF 72: 0 trái, 1 giữa, 2 phải).</summary>
public enum TextJustify
{
    Left,
    Center,
    Right,
}

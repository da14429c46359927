namespace GalbeLix.Core.Entities;

/// <summary>Căn chữ theo chiều đứng (mã DXF 73: 0 chân chữ, 1 đáy, 2 giữa, 3 đỉnh).</summary>
public enum TextVerticalJustify
{
    Baseline,
    Bottom,
    Middle,
    Top,
}

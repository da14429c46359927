namespace GalbeLix.Core.Drafting;

/// <summary>
/// Các kiểu bắt điểm (OSNAP), một bit mỗi kiểu theo thứ tự bit của OSMODE (xem DraftingSettings.ToAcadOsMode).
/// Tên dài là tên khác của cùng một bit.
/// </summary>
[Flags]
public enum OsnapMode
{
    None = 0,
    End = 1 << 0,
    Mid = 1 << 1,
    Cen = 1 << 2,
    Node = 1 << 3,
    Quad = 1 << 4,
    Int = 1 << 5,
    Ins = 1 << 6,
    Per = 1 << 7,
    Tan = 1 << 8,
    Nea = 1 << 9,
    GeoCen = 1 << 10,
    AppInt = 1 << 11,
    Ext = 1 << 12,
    Par = 1 << 13,

    Endpoint = End,
    Midpoint = Mid,
    Center = Cen,
    Quadrant = Quad,
    Intersection = Int,
    Insert = Ins,
    Perpendicular = Per,
    Tangent = Tan,
    Nearest = Nea,
    Geometric = GeoCen,
    ApparentIntersection = AppInt,
    Extension = Ext,
    NearExtension = Ext,
    Parallel = Par,

    /// <summary>OSMODE 4133: End | Cen | Int | Ext.</summary>
    Default = End | Cen | Int | Ext,
}

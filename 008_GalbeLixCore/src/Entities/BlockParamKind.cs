namespace GalbeLix.Core.Entities;

/// <summary>
/// Loại tham số khối động. Các tên sau dấu "=" là tên khác của cùng một loại mà phần đọc/ghi DWG
/// và canvas dùng (tham số tuyến tính = khoảng cách, trạng thái hiển thị = hiển thị ...).
/// </summary>
public enum BlockParamKind
{
    Distance,
    Point,
    Polar,
    Xy,
    Rotation,
    Flip,
    Visibility,
    Lookup,
    Alignment,
    VisibilityButton,
    VisibilityButtonTwoState,

    Linear = Distance,
    LinearDistance = Distance,
    XY = Xy,
    RotationAngle = Rotation,
    FlipState = Flip,
    VisibilityState = Visibility,
    VisibilityGrip = Visibility,
    LookupTable = Lookup,
}

namespace GalbeLix.App;

/// <summary>
/// Việc mà hộp thoại Hatch đóng lại để cửa sổ chính làm trên bản vẽ (<see cref="HatchWindow.HanhDong"/>);
/// làm xong thì mở lại hộp thoại với bản nháp cũ.
/// </summary>
public enum HatchWindowAction
{
    /// <summary>Chưa chọn gì (đóng bằng Cancel / nút X).</summary>
    None,
    Ok,
    Preview,
    PickPoints,
    SelectObjects,
    NewBoundarySet,
    Remove,
    View,
    Inherit,
    RecreateBoundary,
    PickOrigin,
}

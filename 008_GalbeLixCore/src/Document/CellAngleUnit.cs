namespace GalbeLix.Core.Document;

/// <summary>Đơn vị hiển thị góc của ô bảng, theo thứ tự ô chọn của hộp thoại.</summary>
public enum CellAngleUnit
{
    DecimalDegrees,
    DegMinSec,
    Grads,
    Radians,
}

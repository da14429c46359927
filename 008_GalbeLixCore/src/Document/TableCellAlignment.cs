namespace GalbeLix.Core.Document;

/// <summary>Căn lề chữ trong ô bảng (chín vị trí, theo thứ tự ô chọn của hộp thoại).</summary>
public enum TableCellAlignment
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

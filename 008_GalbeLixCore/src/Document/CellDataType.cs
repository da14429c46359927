namespace GalbeLix.Core.Document;

/// <summary>Kiểu dữ liệu của ô bảng; giá trị chạy liền 0, 1, 2… vì hộp thoại lấy chỉ số ô chọn làm giá trị.</summary>
public enum CellDataType
{
    General,
    Angle,
    Currency,
    Date,
    DecimalNumber,
    Percentage,
    Point,
    Text,
    WholeNumber,
}

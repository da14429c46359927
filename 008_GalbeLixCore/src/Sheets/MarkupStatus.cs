namespace GalbeLix.Core.Sheets;

/// <summary>Trạng thái một ghi chú đánh dấu (markup): mới, đã sửa, bỏ qua. Lưu theo tên.</summary>
public enum MarkupStatus
{
    Moi,
    DaSua,
    BoQua,
}

namespace GalbeLix.Core.Commands;

/// <summary>Kết quả lưu tại chỗ (QSAVE và các lệnh đóng/tạo mới).</summary>
public enum InPlaceSaveResult
{
    Saved,
    NoPath,
    NoSaver,
    Error,
}

namespace GalbeLix.Core.Document;

/// <summary>Hướng dựng bảng: 0 xuống (tiêu đề ở trên), 1 lên.</summary>
public enum TableDirection
{
    Down,
    Up,
}

namespace GalbeLix.Core.Commands;

/// <summary>Kết quả xoá một kiểu nét khỏi bảng.</summary>
public enum LinetypeDeleteResult
{
    Deleted,
    NotFound,
    System,
    Current,
    XrefDependent,
    Referenced,
}

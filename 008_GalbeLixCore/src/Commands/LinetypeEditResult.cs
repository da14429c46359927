namespace GalbeLix.Core.Commands;

/// <summary>Kết quả sửa tên / mô tả một kiểu nét.</summary>
public enum LinetypeEditResult
{
    Ok,
    NotFound,
    NotEditable,
    InvalidName,
    DuplicateName,
}

namespace GalbeLix.Core.Commands;

/// <summary>Kết quả kiểm tra một lần đổi tên (hộp thoại RENAME).</summary>
public enum RenameOutcome
{
    Ok,
    InvalidOld,
    InvalidNew,
    SameName,
    DuplicateNew,
}

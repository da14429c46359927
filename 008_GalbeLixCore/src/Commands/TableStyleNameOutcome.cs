namespace GalbeLix.Core.Commands;

/// <summary>Kết quả kiểm tên kiểu bảng / kiểu ô.</summary>
public enum TableStyleNameOutcome
{
    Ok,
    Empty,
    TooLong,
    InvalidChars,
    Duplicate,
}

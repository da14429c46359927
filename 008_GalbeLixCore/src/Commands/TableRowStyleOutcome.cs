namespace GalbeLix.Core.Commands;

/// <summary>Kết quả gán kiểu ô cho một hàng bảng.</summary>
public enum TableRowStyleOutcome
{
    Ok,
    Unchanged,
    NoSuchRow,
    UnknownName,
}

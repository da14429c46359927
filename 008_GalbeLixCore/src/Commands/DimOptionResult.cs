namespace GalbeLix.Core.Commands;

/// <summary>Tuỳ chọn gõ vào lệnh kích thước: không phải của nó, cần hỏi thêm, hay đã xong.</summary>
public enum DimOptionResult
{
    NotMine,
    AskMore,
    Done,
}

namespace GalbeLix.Core.Assist;

/// <summary>Kết quả chạy một script: số dòng đã xử lý, lỗi, và dòng bị dừng (nếu có).</summary>
public sealed record AssistRunResult
{
    public int LinesProcessed { get; init; }
    public int Errors { get; init; }
    public bool Stopped { get; init; }
    /// <summary>
    /// Null unless Stopped; it then holds the trimmed line that was refused.
    /// </summary>
    public string? StoppedAt { get; init; }
    public bool LeftCommandOpen { get; init; }
}

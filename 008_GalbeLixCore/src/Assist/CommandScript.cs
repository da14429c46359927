namespace GalbeLix.Core.Assist;

/// <summary>
/// Chuỗi dòng lệnh chạy qua CommandEngine như người dùng gõ. Hai token đặc biệt thay cho phím Enter và Esc.
/// </summary>
public sealed record CommandScript
{
    /// <summary>
    /// Matched case-insensitively by AssistRunner, only as a whole trimmed line; Enter submits and
    /// Esc cancels.
    /// </summary>
    public const string EnterToken = "(ENTER)";
    public const string EscapeToken = "(ESC)";

    public required IReadOnlyList<string> Lines { get; init; }
    public required string Summary { get; init; }

    public static CommandScript Of(string summary, params string[] lines) => new() { Lines = lines, Summary = summary };

    public string ToText() => string.Join(Environment.NewLine, Lines);
}

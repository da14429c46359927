/*
 * Carries one assistant's result in a single record whose Kind decides which fields matter: Script
 * for a command script, Text with Suggestions for a question, or Text alone for an answer. The
 * three factory methods fill the matching fields and record which assistant replied in Source.
 */
namespace GalbeLix.Core.Assist;

/// <summary>Hợp đồng đầu ra của mọi bộ trợ lý: ra script, hỏi lại, hoặc trả lời.</summary>
public sealed record AssistReply
{
    public required AssistReplyKind Kind { get; init; }
    public CommandScript? Script { get; init; }
    public string Text { get; init; } = "";
    public IReadOnlyList<string> Suggestions { get; init; } = Array.Empty<string>();
    public double Confidence { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string Source { get; init; } = "";   // bộ trợ lý nào đã đáp

    public static AssistReply FromScript(CommandScript script, double confidence, string source,
        IReadOnlyList<string>? warnings = null) =>
        new()
        {
            Kind = AssistReplyKind.Script,
            Script = script,
            Confidence = confidence,
            Source = source,
            Warnings = warnings ?? Array.Empty<string>(),
        };

    /// <summary>
    /// Questions and answers are fixed at full confidence 1.0. Only script replies take a
    /// confidence from the caller.
    /// </summary>
    public static AssistReply Ask(string text, string source, params string[] suggestions) =>
        new() { Kind = AssistReplyKind.Question, Text = text, Suggestions = suggestions, Confidence = 1.0, Source = source };

    public static AssistReply Say(string text, string source) =>
        new() { Kind = AssistReplyKind.Answer, Text = text, Confidence = 1.0, Source = source };
}

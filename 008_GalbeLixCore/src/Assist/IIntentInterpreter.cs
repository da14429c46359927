namespace GalbeLix.Core.Assist;

/// <summary>
/// Một tầng hiểu câu của trợ lý (luật: <see cref="RuleInterpreter"/>; mô hình nhúng: GalbeLix.Assist.Embed).
/// Trả null khi tầng này không hiểu, để tầng sau thử.
/// </summary>
public interface IIntentInterpreter
{
    /// <summary>Tên ngắn của tầng.</summary>
    string Name { get; }

    AssistReply? TryInterpret(AssistRequest req);
}

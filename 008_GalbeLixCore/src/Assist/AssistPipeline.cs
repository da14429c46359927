namespace GalbeLix.Core.Assist;

/// <summary>
/// Dãy các tầng hiểu câu, thử lần lượt; câu đáp đầu tiên thắng. Không tầng nào hiểu thì hỏi lại
/// kích thước (<see cref="RuleInterpreter.TryNudge"/>) hoặc nói là chưa hiểu — luôn có câu đáp.
/// </summary>
public sealed class AssistPipeline
{
    private readonly List<IIntentInterpreter> _tiers;

    public AssistPipeline(params IIntentInterpreter[] tiers) => _tiers = [.. tiers];

    /// <summary>Chỉ có tầng luật; tầng nhúng được gắn thêm sau bằng <see cref="Append"/>.</summary>
    public static AssistPipeline Default() => new(new RuleInterpreter());

    public IReadOnlyList<IIntentInterpreter> Tiers => _tiers;

    /// <summary>Thêm một tầng vào cuối dãy.</summary>
    public void Append(IIntentInterpreter tier) => _tiers.Add(tier);

    public AssistReply Interpret(AssistRequest req)
    {
        foreach (var tier in _tiers)
        {
            if (tier.TryInterpret(req) is { } reply) return reply;
        }

        var text = TextNormalizer.NormalizeForMatch(req.Text);
        return RuleInterpreter.TryNudge(text, IntentLexicon.FirstConcept(text), UnitParser.Extract(text))
            ?? AssistReply.Ask("Chưa hiểu câu này. Thử nói rõ việc cần vẽ và kích thước.", "pipeline:unknown",
                "vẽ tường dài 5m", "vẽ phòng 4m x 3m", "vẽ đường tròn bán kính 1m");
    }
}

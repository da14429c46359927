using GalbeLix.Core.Standards;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CHECKSTANDARDS: soát bản vẽ theo các tệp chuẩn đã gắn, rồi hỏi sửa: số thứ tự = sửa một chỗ, T = sửa hết,
/// Enter = xong.
/// </summary>
public sealed class CheckStandardsCommand : CadCommandBase
{
    public override string Name => "CHECKSTANDARDS";

    public override void Start(CommandContext ctx)
    {
        StandardsWorkflow.Check(ctx);
        if (!StandardsWorkflow.LastFindings(ctx.Document).Any(f => f.CanFix))
        {
            ctx.Commands?.ReleaseActive();
            return;
        }
        Prompt = "Số thứ tự cần sửa, T = sửa hết, Enter để xong:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (string.IsNullOrWhiteSpace(text)) return OnEnter(ctx);
        return StandardsWorkflow.ApplyFix(ctx, text);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

using GalbeLix.Core.Standards;

namespace GalbeLix.Core.Commands;

/// <summary>STANDARDS: gắn tệp chuẩn (đường dẫn), gỡ (-đường dẫn) hoặc Enter để xem danh sách — qua <see cref="StandardsWorkflow"/>.</summary>
public sealed class StandardsCommand : CadCommandBase
{
    public override string Name => "STANDARDS";

    public override void Start(CommandContext ctx)
    {
        ExpectsFreeText = true;
        StandardsWorkflow.Echo(ctx);
        Prompt = "Tệp chuẩn cần gắn (-tệp để gỡ, Enter để xong):";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
        => string.IsNullOrWhiteSpace(text) ? OnEnter(ctx) : StandardsWorkflow.Handle(ctx, text);

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

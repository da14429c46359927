namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh DXFOUT — hỏi đường dẫn tệp rồi ghi bản vẽ làm DXF (tương đương EXPORT … .dxf).
/// </summary>
public sealed class DxfOutCommand : CadCommandBase
{
    public override string Name => "DXFOUT";

    /// <summary>Bắt đầu — báo tên lệnh và hỏi đường dẫn.</summary>
    public override void Start(CommandContext ctx)
    {
        // Path checks and writing the file are left to ExportCommand.ApplyExport with the format
        // "DXF".
        Prompt = "Đường dẫn tệp DXF để ghi:";
        ctx.Msg("DXFOUT — ghi bản vẽ ra tệp DXF.");
    }

    /// <summary>Ghi bản vẽ ra đường dẫn người dùng nhập.</summary>
    public override CommandResult OnText(string text, CommandContext ctx)
        => ExportCommand.ApplyExport(ctx, "DXF", text);

    /// <summary>Enter không đường dẫn → báo cần nhập</summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Continue keeps the command open so a path can still be typed after an empty Enter.
        ctx.Msg("DXFOUT: cần đường dẫn tệp để ghi.");
        return CommandResult.Continue;
    }
}

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh DXFIN — hỏi đường dẫn tệp rồi đọc DXF gộp vào bản vẽ đang mở (tương đương IMPORT … .dxf).
/// </summary>
public sealed class DxfInCommand : CadCommandBase
{
    public override string Name => "DXFIN";

    /// <summary>Bắt đầu — báo tên lệnh và hỏi đường dẫn.</summary>
    public override void Start(CommandContext ctx)
    {
        Prompt = "Đường dẫn tệp DXF để đọc:";
        ctx.Msg("DXFIN — đọc tệp DXF vào bản vẽ đang mở (gộp thêm, không thay bản vẽ).");
    }

    /// <summary>Đọc DXF từ đường dẫn người dùng nhập qua <see cref="ImportCommand.ApplyImport"/>.</summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // The path is normalized with the same rules as SAVEAS. A result that is blank after
        // normalization is rejected and the command stays open.
        var path = SaveAsCommand.NormalizePath(text);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("DXFIN: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }

        // The extension check runs on the normalized path and ignores case, so "plan.DXF" passes
        // while a .dwg path is turned away.
        if (!path.EndsWith(".dxf", System.StringComparison.OrdinalIgnoreCase))
        {
            ctx.Msg("DXFIN: tệp phải có đuôi .dxf — tệp .dwg thì dùng IMPORT.");
            return CommandResult.Continue;
        }

        // The import result is returned as is, so whether the command completes depends on
        // ApplyImport.
        return ImportCommand.ApplyImport(ctx, path);
    }

    /// <summary>Enter không đường dẫn → báo cần nhập</summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Continue keeps the command open so a path can still be typed after an empty Enter.
        ctx.Msg("DXFIN: cần đường dẫn tệp .dxf.");
        return CommandResult.Continue;
    }
}

/*
 * Asks for a path and passes it to ExportCommand.ApplyExport with PDF forced. A name without an
 * extension gets .pdf and any other extension is refused. Enter alone keeps asking.
 */
namespace GalbeLix.Core.Commands;

/// <summary>EXPORTPDF: ghi tầng đang mở ra PDF (như EXPORT … .pdf).</summary>
public sealed class ExportPdfCommand : CadCommandBase
{
    public override string Name => "EXPORTPDF";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Đường dẫn tệp PDF để ghi:";
        ctx.Msg("EXPORTPDF — ghi bản vẽ ra PDF.");
    }

    public override CommandResult OnText(string text, CommandContext ctx) => ExportCommand.ApplyExport(ctx, "PDF", text);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("EXPORTPDF: cần đường dẫn tệp để ghi.");
        return CommandResult.Continue;
    }
}

namespace GalbeLix.Core.Commands;

/// <summary>VIEWPLOTDETAILS: chi tiết lần in / xuất gần nhất — vùng in, page setup, tệp layout cuối và các cảnh báo.</summary>
public sealed class ViewPlotDetailsCommand : CadCommandBase
{
    public override string Name => "VIEWPLOTDETAILS";

    public override void Start(CommandContext ctx)
    {
        var doc = ctx.Document;
        ctx.Msg(PlotAreaCommand.FormatStatus(doc));
        ctx.Msg(PlotPageSetupCommand.FormatStatus(doc));
        ctx.Msg("Tệp layout xuất gần nhất: " + (string.IsNullOrWhiteSpace(doc.LastExportLayoutPath) ? "(chưa có)" : doc.LastExportLayoutPath));
        if (doc.ExportWarnings.Count == 0) ctx.Msg("Không có cảnh báo khi xuất.");
        foreach (var w in doc.ExportWarnings) ctx.Msg("  cảnh báo: " + w);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

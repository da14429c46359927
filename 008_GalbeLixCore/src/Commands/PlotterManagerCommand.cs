namespace GalbeLix.Core.Commands;

/// <summary>PLOTTERMANAGER: liệt kê các "máy in" ZalleTia có — bộ ghi PDF, SVG và DXF/DWG của chính chương trình.</summary>
public sealed class PlotterManagerCommand : CadCommandBase
{
    public override string Name => "PLOTTERMANAGER";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("PLOTTERMANAGER: thiết bị in có sẵn:");
        ctx.Msg("  PDF  — " + (ctx.PdfExport != null ? "sẵn sàng (EXPORTPDF, PLOT .pdf)" : "chưa gắn"));
        ctx.Msg("  SVG  — " + (ctx.PlotExport != null ? "sẵn sàng (PLOT .svg)" : "chưa gắn"));
        ctx.Msg("  DXF/DWG — " + (ctx.DxfExport != null ? "sẵn sàng (EXPORT .dxf/.dwg)" : "chưa gắn"));
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

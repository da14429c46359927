/*
 * Zooms the view to fit the active entities as a one-shot command. Before zooming it saves the
 * camera's target and scale in the document, so VPMIN can restore them. Running it again while the
 * maximized flag is set only reports and leaves the saved camera untouched.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.View;

namespace GalbeLix.Core.Commands;

public sealed class VpMaxCommand : CadCommandBase
{
    public override string Name => "VPMAX";

    public override void Start(CommandContext ctx)
    {
        Execute(ctx);
        // All the work happens in Start, so the command releases itself as the active command
        // instead of waiting for input.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    internal static void Execute(CommandContext ctx)
    {
        var doc = ctx.Document;
        if (doc.VpMaxActive)
        {
            ctx.Msg("VPMAX: already active");
            return;
        }

        var cam = ctx.Camera;
        doc.VpMaxSavedCamera = new VpMaxSavedCamera(cam.Target, cam.Scale);
        var pts = DiemKhungNhin.CuaTap(doc, doc.ActiveEntities);
        var (w, h) = ctx.KichThuocVungVe();
        cam.ZoomExtents(pts, w, h);
        doc.VpMaxActive = true;
        ctx.Redraw();
        ctx.Msg("VPMAX: maximized");
    }
}

/*
 * Undoes VPMAX. When the document is flagged maximized, it puts back the saved camera target and
 * scale, clears the flag and the saved camera, and redraws. Otherwise it only reports.
 */
using GalbeLix.Core.View;

namespace GalbeLix.Core.Commands;

public sealed class VpMinCommand : CadCommandBase
{
    public override string Name => "VPMIN";

    public override void Start(CommandContext ctx)
    {
        Execute(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    internal static void Execute(CommandContext ctx)
    {
        var doc = ctx.Document;
        if (!doc.VpMaxActive)
        {
            ctx.Msg("VPMIN: not maximized");
            return;
        }

        // If no camera was saved, the flag is still cleared and the current view stays as it is.
        if (doc.VpMaxSavedCamera is { } saved)
        {
            var cam = ctx.Camera;
            cam.Target = saved.Target;
            cam.Scale = saved.Scale;
        }

        doc.VpMaxActive = false;
        doc.VpMaxSavedCamera = null;
        ctx.Redraw();
        ctx.Msg("VPMIN: restored");
    }
}

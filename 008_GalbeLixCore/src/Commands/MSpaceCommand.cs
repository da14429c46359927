/*
 * Switches the session into model space through a paper viewport. It stops when TILEMODE is 1.
 * When the document has no paper viewports, it sets up Layout1. It then makes sure a listed
 * viewport is active, copies that viewport's scale into the document and redraws. Start does the
 * work at once and then calls ReleaseActive, so OnEnter only reports completion.
 */
using System.Linq;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>MSPACE — enter model through paper viewport.</summary>
public sealed class MSpaceCommand : CadCommandBase
{
    public override string Name => "MSPACE";

    public override void Start(CommandContext ctx)
    {
        // Execute is static, so this path needs no command instance and no prompt state.
        Execute(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    internal static void Execute(CommandContext ctx)
    {
        if (ctx.Settings.TileMode == 1)
        {
            ctx.Msg("MSPACE: already in model space (TILEMODE=1)");
            return;
        }

        // Layout1 is switched to if it exists and created if not; the viewport list is read and
        // checked again below.
        if (ctx.Document.PaperViewports.Count == 0)
        {
            if (ctx.Document.NamedLayouts.ContainsKey("Layout1"))
                NamedLayoutLibrary.Set(ctx.Document, "Layout1", out _);
            else
                NamedLayoutLibrary.Create(ctx.Document, "Layout1");
        }

        var viewports = ctx.Document.PaperViewports;
        if (viewports.Count == 0)
        {
            ctx.Msg("MSPACE: no paper viewports — use MVIEW first");
            return;
        }

        var active = ctx.Document.ActivePaperViewportId;
        // An id that is null or matches no listed viewport falls back to the first viewport.
        if (active == null || viewports.All(v => v.Id != active))
            ctx.Document.ActivePaperViewportId = viewports[0].Id;

        // The ! holds because the lines above always set an id; Find can still return null, which
        // skips the scale copy and shows the unlocked message.
        var vp = PaperViewports.Find(ctx.Document, ctx.Document.ActivePaperViewportId!.Value);
        // A scale of 0 or less is not copied, so the previous ActiveViewportScale stays.
        if (vp != null && vp.Scale > 0)
            ctx.Document.ActiveViewportScale = vp.Scale;

        ctx.Redraw();
        ctx.Msg(vp?.Locked == true
            ? "MSPACE: model through viewport (locked)"
            : "MSPACE: model through viewport (double-click VP / PSPACE to leave)");
    }
}

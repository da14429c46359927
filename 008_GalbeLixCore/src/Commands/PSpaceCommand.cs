/*
 * Switches the document to paper space. When TileMode is 1, it creates Layout1 if it is missing,
 * makes it current, and records it as the current tab path with TileMode 0. In every case it
 * clears the active paper viewport and redraws. Start runs all of this at once and releases the
 * active command, so no input is awaited.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands;

/// <summary>PSPACE: switch to paper space layout (non-prompt command).</summary>
public sealed class PSpaceCommand : CadCommandBase
{
    public override string Name => "PSPACE";

    public override void Start(CommandContext ctx)
    {
        Execute(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    internal static void Execute(CommandContext ctx)
    {
        if (ctx.Settings.TileMode == 1)
        {
            if (!ctx.Document.NamedLayouts.ContainsKey("Layout1"))
                NamedLayoutLibrary.Create(ctx.Document, "Layout1");
            NamedLayoutLibrary.Set(ctx.Document, "Layout1", out _);
            ctx.Settings.TileMode = 0;
            ctx.Settings.CtabPath = "Layout1";
        }

        ctx.Document.ActivePaperViewportId = null;
        ctx.Redraw();
        ctx.Msg("PSPACE: paper space (viewport frames)");
    }
}

/*
 * Creates a paper-space layout from one typed name, makes it current, sets TileMode to 0 and
 * records the change for undo. The AnhChupTo value from Chup is taken before Create and passed to
 * GhiNacHoanTac only after the layout is created and set. If the name is rejected or already
 * taken, nothing is recorded.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>LAYOUTWIZARD — wizard stub that prompts for a name and creates a layout.</summary>
public sealed class LayoutWizardCommand : CadCommandBase
{
    public override string Name => "LAYOUTWIZARD";

    public override void Start(CommandContext ctx)
    {
        Prompt = "LAYOUTWIZARD — tên layout mới:";
        ctx.Msg("LAYOUTWIZARD — tạo layout paper space mới (wizard stub).");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string name = text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYOUTWIZARD: cần tên layout.");
            return CommandResult.Continue;
        }

        // A name that IsModelLayout accepts ends the command instead of asking again.
        if (NamedLayoutLibrary.IsModelLayout(name))
        {
            ctx.Msg("LAYOUTWIZARD: không thể tạo layout tên 'Model'.");
            return CommandResult.Completed;
        }

        LayoutCommand.AnhChupTo undo = LayoutCommand.AnhChupTo.Chup(ctx);
        if (!NamedLayoutLibrary.Create(ctx.Document, name))
        {
            ctx.Msg($"LAYOUTWIZARD: layout '{name}' đã tồn tại.");
            return CommandResult.Completed;
        }

        NamedLayoutLibrary.Set(ctx.Document, name, out _);
        ctx.Settings.TileMode = 0;
        // CtabPath is read back from CurrentLayoutName after Set, so it carries the name as the
        // document stores it.
        ctx.Settings.CtabPath = ctx.Document.CurrentLayoutName;
        LayoutCommand.GhiNacHoanTac(ctx, undo, null, null);

        // The viewport count is read after creation, so the message reports what Create actually
        // produced.
        int vpCount = NamedLayoutLibrary.ViewportCount(ctx.Document, name);
        ctx.Msg(FormatCreatedMessage(name, vpCount));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("LAYOUTWIZARD: cần tên layout.");
        return CommandResult.Continue;
    }

    public static string FormatCreatedMessage(string name, int viewportCount) =>
        $"LAYOUTWIZARD: created layout '{name}' ({viewportCount} viewport(s), TILEMODE=0).";
}

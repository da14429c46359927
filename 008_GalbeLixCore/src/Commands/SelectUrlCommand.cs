/*
 * Replaces the selection with every active entity that EntityHyperlink reports as carrying a
 * hyperlink. All the work runs in Start, which then releases the active command, so the user is
 * never prompted.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SELECTURL — chọn mọi đối tượng có hyperlink / gán URL.
/// </summary>
public sealed class SelectUrlCommand : CadCommandBase
{
    public override string Name => "SELECTURL";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("SELECTURL — chọn đối tượng có hyperlink");
        ApplySelectUrl(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static int SelectWithHyperlink(ProjectDocument doc)
    {
        // Clearing first means entities without a link lose any earlier selection.
        doc.ClearSelection();
        int count = 0;
        foreach (var entity in doc.ActiveEntities)
        {
            if (!EntityHyperlink.HasHyperlink(entity))
                continue;

            entity.IsSelected = true;
            count++;
        }

        return count;
    }

    public static CommandResult ApplySelectUrl(CommandContext ctx)
    {
        // Without an active construct, the selection is left as it was and only a message and a
        // redraw happen.
        if (ctx.Document.ActiveConstruct == null)
        {
            ctx.Msg("SELECTURL: không có construct active.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        int count = SelectWithHyperlink(ctx.Document);
        ctx.Msg($"SELECTURL: {count} đối tượng có hyperlink.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

/*
 * Recomputes the displayed values of CadField entities and records the change as one undo step. It
 * works on the selected fields, or on every field among the document's active entities when the
 * selection holds none. The refresh runs inside Start, right after the prompt is set, so the later
 * Enter only ends the command. ApplyUpdateField is static and takes an optional time, so the same
 * refresh can be driven from elsewhere with a fixed clock.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UPDATEFIELD — Refresh <b>tất cả</b> CadField trong model space
/// hoặc các field trong selection hiện tại.
/// </summary>
public sealed class UpdateFieldCommand : CadCommandBase
{
    public override string Name => "UPDATEFIELD";

    public override void Start(CommandContext ctx)
    {
        // This tests for any selected entity, but ResolveTargets falls back to all fields when the
        // selection holds no CadField. A selection of only lines therefore shows the selection
        // prompt yet refreshes every field.
        Prompt = ctx.Document.SelectedEntities().Any()
            ? "Enter để UPDATEFIELD selection:"
            : "Enter để UPDATEFIELD tất cả FIELD:";
        ctx.Msg("UPDATEFIELD — làm mới giá trị hiển thị field (Date / Filename / ObjectCount)");
        ApplyUpdateField(ctx, ResolveTargets(ctx.Document));
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static IReadOnlyList<CadField> ResolveTargets(GalbeLix.Core.Document.ProjectDocument doc)
    {
        var selected = doc.SelectedEntities().OfType<CadField>().ToList();
        if (selected.Count > 0) return selected;
        return doc.ActiveEntities.OfType<CadField>().ToList();
    }

    public static CommandResult ApplyUpdateField(
        CommandContext ctx,
        IReadOnlyList<CadField> targets,
        DateTime? localNow = default)
    {
        if (ctx.Document.ActiveConstruct == null)
        {
            ctx.Msg("UPDATEFIELD: không có construct active.");
            return CommandResult.Completed;
        }
        if (targets.Count == 0)
        {
            ctx.Msg("UPDATEFIELD: không có FIELD.");
            return CommandResult.Completed;
        }

        // Read once so every field in the batch is refreshed with the same time.
        DateTime now = localNow ?? DateTime.Now;
        // Snapshots are taken before any Refresh so undo can bring back the earlier values.
        var before = targets.Select(f => f.CloneEntity()).ToList();

        int updated = 0;
        foreach (var field in targets)
        {
            if (field.Refresh(ctx.Document, now)) updated++;
        }

        // When no Refresh reports a change, nothing is pushed onto the undo stack, so an unchanged
        // run leaves no undo entry.
        if (updated == 0)
        {
            ctx.Msg($"UPDATEFIELD: {targets.Count} field — không đổi.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // The undo action hands the before snapshots, and the redo action the after snapshots, to
        // EntityGeometry.CopyAll together with the live targets, then redraws.
        var after = targets.Select(f => f.CloneEntity()).ToList();
        ctx.Undo.Push(new LambdaUndo(
            "UPDATEFIELD",
            () => { EntityGeometry.CopyAll(before, targets); ctx.Redraw(); },
            () => { EntityGeometry.CopyAll(after, targets); ctx.Redraw(); }));

        // For example, 2 changed out of 5 targets prints 2/5.
        ctx.Msg($"UPDATEFIELD: {updated}/{targets.Count} field đã cập nhật.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

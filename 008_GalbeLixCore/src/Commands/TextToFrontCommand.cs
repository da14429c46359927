/*
 * Moves every text, attribute definition and dimension to the end of the active construct's entity
 * list as one undoable step. Start runs Apply at once and then releases the active command, so no
 * input is awaited. ComputeTextToFrontOrder builds the new order, and DrawOrderCommand helpers
 * compare the lists and write the order back.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXTTOFRONT — đưa mọi <see cref="CadText"/>, <see cref="CadAttributeDef"/>,
/// <see cref="CadDimension"/> lên trên cùng trong construct active (các vẽ hình học khác vẫn sau text).
/// </summary>
public sealed class TextToFrontCommand : CadCommandBase
{
    public override string Name => "TEXTTOFRONT";

    public override void Start(CommandContext ctx)
    {
        Apply(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsTextLikeEntity(GalbeLix.Core.Entities.Entity entity)
        => entity is GalbeLix.Core.Entities.CadText
            or GalbeLix.Core.Entities.CadAttributeDef
            or GalbeLix.Core.Entities.CadDimension;

    /// <summary>Ordered list without mutating construct.</summary>
    public static List<GalbeLix.Core.Entities.Entity> ComputeTextToFrontOrder(
        IReadOnlyList<GalbeLix.Core.Entities.Entity> list)
    {
        // The split is stable: each group keeps its relative order, so [L1, T1, L2, D1] becomes
        // [L1, L2, T1, D1]. With no text-like entity, a plain copy is returned.
        var textLike = list.Where(IsTextLikeEntity).ToList();
        if (textLike.Count == 0) return list.ToList();

        var others = list.Where(e => !IsTextLikeEntity(e)).ToList();
        return [.. others, .. textLike];
    }

    public static CommandResult Apply(CommandContext ctx)
    {
        Construct? construct = ctx.Document.ActiveConstruct;
        if (construct is null) {
            ctx.Msg("TEXTTOFRONT: không có construct active.");
            return CommandResult.Completed;
        }

        // These are snapshot copies, so the undo and redo closures hold both orders as they were
        // at this moment.
        List<GalbeLix.Core.Entities.Entity> before = construct.Entities.ToList();
        var textLike = before.Where(IsTextLikeEntity).ToList();
        if (textLike.Count == 0) {
            ctx.Msg("TEXTTOFRONT: không có text/dimension.");
            return CommandResult.Completed;
        }

        List<GalbeLix.Core.Entities.Entity> after = ComputeTextToFrontOrder(before);
        // If the text-like entities are already at the end, nothing is reordered and no undo entry
        // is added.
        if (DrawOrderCommand.EntityListsEqual(before, after)) {
            ctx.Msg("TEXTTOFRONT: thứ tự không đổi.");
            return CommandResult.Completed;
        }

        DrawOrderCommand.ApplyEntityOrder(construct, after);
        ctx.Undo.Push(new LambdaUndo("TEXTTOFRONT",
            () => { DrawOrderCommand.ApplyEntityOrder(construct, before); ctx.Redraw(); },
            () => { DrawOrderCommand.ApplyEntityOrder(construct, after); ctx.Redraw(); }));
        ctx.Msg($"TEXTTOFRONT: {textLike.Count} đối tượng → Front.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

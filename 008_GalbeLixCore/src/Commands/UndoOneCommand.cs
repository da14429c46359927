/*
 * Undoes one step as soon as it starts, unless undo is off or nothing is left, then redraws and
 * releases itself so Enter only completes it.
 */
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>U — lùi đúng một bước hoàn tác (UNDO 1), chạy ngay và tự nhả.</summary>
public sealed class UndoOneCommand : CadCommandBase
{
    public override string Name => "U";

    public override void Start(CommandContext ctx)
    {
        if (ctx.Undo.Muc == MucHoanTac.Khong)
            ctx.Msg("Hoàn tác đang tắt — dùng UNDO Control All để bật lại.");
        else if (ctx.Undo.CanUndo)
        {
            ctx.Undo.Undo();
            ctx.Msg("U: đã lùi 1 bước.");
        }
        else
            ctx.Msg("Không còn gì để Undo.");
        // Redraw runs in all three branches, so the view always matches the undo state.
        ctx.Redraw();
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/*
 * Inserts a message step into the recording in progress, so playback shows that message at that
 * point. Start and OnEnter check ActionRecorder.IsRecording: outside a recording the prompt only
 * offers to close, and Enter ends the command. Typed text goes to CaptureMarker as an
 * ActionStep.ForMessage step. On success the recorder's step count is reported as the step's
 * position; a false return ends the command with a notice.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Port of AutoCAD ACTUSERMESSAGE — drops a message marker into the macro being
/// recorded. On playback the message shows at that point.
/// </summary>
public sealed class ActusermessageCommand : CadCommandBase
{
    public override string Name => "ACTUSERMESSAGE";

    public override void Start(CommandContext ctx)
    {
        // Outside a recording there is nothing to insert the message into.
        if (!ActionRecorder.IsRecording(ctx.Settings))
        {
            Prompt = "ACTUSERMESSAGE (Enter để đóng):";
            ctx.Msg("ACTUSERMESSAGE: chỉ dùng được khi đang ghi macro — ACTRECORD 1 để bắt đầu ghi.");
            return;
        }

        Prompt = "Lời nhắc chèn vào macro:";
        ctx.Msg("ACTUSERMESSAGE — lời nhắc sẽ hiện đúng chỗ này khi phát lại macro.");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // While recording, a bare Enter keeps the prompt open until a message is typed; otherwise
        // it closes the command.
        if (ActionRecorder.IsRecording(ctx.Settings))
        {
            ctx.Msg("ACTUSERMESSAGE: cần nội dung lời nhắc.");
            return CommandResult.Continue;
        }
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string message = (text ?? "").Trim();
        if (message.Length == 0)
            return OnEnter(ctx);

        // A false return from CaptureMarker ends the command instead of asking again.
        if (!ActionRecorder.CaptureMarker(ActionStep.ForMessage(message), ctx))
        {
            ctx.Msg("ACTUSERMESSAGE: không có bản ghi nào đang mở — ACTRECORD 1 để bắt đầu ghi.");
            return CommandResult.Completed;
        }

        // The step count is read after the capture and is reported as the inserted step's number.
        int captured = ActionRecorder.For(ctx.Settings).Steps.Count;
        ctx.Msg($"ACTUSERMESSAGE: đã chèn lời nhắc \"{message}\" vào macro (bước {captured}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTUSERMESSAGE: đã hủy.");
        base.OnCancel(ctx);
    }
}

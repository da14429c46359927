using System;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Port of AutoCAD ACTPLAY — plays back a recorded action macro, either one named
/// on the command line (actplay Name) or one picked from a prompt. Playback is
/// suspendable: when the macro stops for input, this command takes the text or
/// point the user gives and the macro carries on.
///
/// The related commands are plain commands here: ACTRECORD opens a log, ACTSTOP
/// saves it, ACTMANAGER manages the saved files, and ACTUSERINPUT /
/// ACTUSERMESSAGE / ACTBASEPOINT drop markers into the log.
/// </summary>
public sealed class ActplayCommand : CadCommandBase
{
    // The macro to play when the name is baked in; null when the command is the
    // generic ACTPLAY that prompts for a name.
    private string? _macroName;

    public ActplayCommand(string? macroName = null)
    {
        _macroName = macroName;
    }

    public override string Name => "ACTPLAY";

    public override void Start(CommandContext ctx)
    {
        var state = ActionRecorder.For(ctx.Settings);
        // A command with a name baked in plays at once and never shows the picker.
        if (_macroName is not null)
        {
            Prompt = $"ACTPLAY {_macroName}:";
            PlayNamed(_macroName, ctx);
            return;
        }

        // A suspended playback is reported instead of showing a fresh picker.
        if (state.Suspended is not null)
        {
            EchoSuspended(state, ctx);
            return;
        }

        var store = ActionRecorder.Store(ctx);
        string current = store.CurrentName;
        Prompt = current.Length > 0
            ? $"Tên macro để phát <{current}>:"
            : "Tên macro để phát (Enter để xem danh sách):";
        ctx.Msg("ACTPLAY — phát lại action macro.");
        EchoList(store, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter continues a suspended playback.
        if (ActionRecorder.For(ctx.Settings).Suspended is not null)
            return Resume(null, ctx);

        var store = ActionRecorder.Store(ctx);
        string current = store.CurrentName;
        if (current.Length == 0)
        {
            ctx.Msg("ACTPLAY: chưa chọn macro nào — gõ tên macro để phát.");
            EchoList(store, ctx);
            return CommandResult.Continue;
        }

        return PlayNamed(current, ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (input.Length == 0)
            return OnEnter(ctx);

        // With no paused playback, any text is a macro name. With one, the text is the reply to
        // the pause.
        if (ActionRecorder.For(ctx.Settings).Suspended is null)
            return PlayNamed(input, ctx);

        return Resume(input, ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (ActionRecorder.For(ctx.Settings).Suspended is null)
        {
            ctx.Msg("ACTPLAY: cần tên macro chứ không phải một điểm.");
            return CommandResult.Continue;
        }

        // A picked point is passed on as "x,y" text, so the paused macro gets the same form it
        // would get from typed coordinates.
        return Resume($"{ContentFormat.Num(point.X)},{ContentFormat.Num(point.Y)}", ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        var state = ActionRecorder.For(ctx.Settings);
        if (state.Suspended is not null)
        {
            // The name is read before Suspended is cleared, because the message needs it.
            string name = state.Suspended.Macro.Name;
            state.Suspended = null;
            ctx.Msg($"ACTPLAY: đã hủy phần còn lại của macro '{name}'.");
        }
        else
        {
            ctx.Msg("ACTPLAY: đã hủy.");
        }
        base.OnCancel(ctx);
    }

    private void EchoSuspended(ActionRecorderState state, CommandContext ctx)
    {
        // Only called after Start has checked that Suspended is not null.
        var playback = state.Suspended!;
        Prompt = playback.WaitingBasePoint
            ? "Base point cho macro (Enter = dùng điểm đã ghi):"
            : $"{ActionRecorder.FormatPausePrompt(playback.PausePrompt)} — Enter để chạy tiếp:";
        ctx.Msg($"ACTPLAY: macro '{playback.Macro.Name}' đang tạm dừng ở bước {playback.NextIndex}/{playback.Macro.Steps.Count}.");
    }

    /// <summary>
    /// The active command is released before resuming, so the macro's own commands can take over.
    /// Chained then ends this command without a second completion.
    /// </summary>
    private static CommandResult Resume(string? value, CommandContext ctx)
    {
        ctx.Commands?.ReleaseActive();
        ActionRecorder.Resume(value, ctx);
        // The playback takes over from here; this command is done.
        return CommandResult.Chained;
    }

    private static CommandResult PlayNamed(string name, CommandContext ctx)
    {
        var store = ActionRecorder.Store(ctx);
        if (!store.TryLoad(name, out ActionMacro macro))
        {
            ctx.Msg($"ACTPLAY: không có macro '{name.Trim()}'.");
            EchoList(store, ctx);
            return CommandResult.Continue;
        }

        // A successful play makes this macro current, so a later ACTPLAY plus Enter plays it
        // again.
        store.CurrentName = macro.Name;
        ctx.Commands?.ReleaseActive();
        ActionRecorder.Play(macro, ctx);
        return CommandResult.Chained;
    }

    /// <summary>Echoes the saved macros.</summary>
    public static void EchoList(ActionMacroStore store, CommandContext ctx)
    {
        foreach (string line in ActionRecorder.FormatMacroList(store))
            ctx.Msg("  " + line);
    }
}

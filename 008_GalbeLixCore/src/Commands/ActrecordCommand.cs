/*
 * Switches action recording on or off from a 0/1 value. Parsed input goes to RunActrecord, which
 * stores the value in DraftingSettings.ActrecordEnabled and then either starts a fresh log through
 * ActionRecorder.BeginRecording or drops the current log through DiscardRecording. Finish then
 * marks the last run and prints a summary. Start also reports how many steps an active recording
 * already holds, read from the recorder state for these settings. Enter only reports the status.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Port of AutoCAD ACTRECORD — opens an action log that ACTSTOP can save as a
/// macro. Enabled 1 opens a fresh log; enabled 0 discards the log without
/// saving it.
/// </summary>
/// <example>
/// <code language="text">ACTRECORD 1</code>
/// Run commands, then stop and name the macro:
/// <code language="text">ACTSTOP Kitchen</code>
/// Prompt: "ACTRECORD (0=off, 1=on, ON/OFF) &lt;0&gt;:"
/// </example>
public sealed class ActrecordCommand : CadCommandBase
{
    /// <summary>
    /// Fallback whenever the stored value is outside 0..1, and the output TryParseInput leaves when
    /// parsing fails.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "ACTRECORD";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        // The default shown in the prompt is the resolved value, so an invalid stored value
        // displays as 0.
        Prompt = $"ACTRECORD (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));

        // Whether a recording is running comes from the recorder state for these settings, not
        // from ActrecordEnabled, so the step count reflects what is actually being captured.
        var recording = ActionRecorder.For(ctx.Settings);
        if (recording.Recording)
        {
            ctx.Msg($"ACTRECORD: đang ghi {recording.Steps.Count} bước — ACTSTOP để dừng và đặt tên, 0 để bỏ.");
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // Anything other than 0, 1, ON or OFF prints the usage line and keeps the prompt open.
        if (!TryParseInput(input, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("ACTRECORD: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        return RunActrecord(enabled, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTRECORD: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ActrecordLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved stored value, so with 1 it calls BeginRecording again and with 0 it
    /// discards the log.
    /// </summary>
    public static CommandResult RunActrecord(CommandContext ctx)
    {
        return RunActrecord(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunActrecord(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("ACTRECORD: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // The setting is written before the recorder is touched, and Finish reads it back for the
        // summary.
        ctx.Settings.ActrecordEnabled = enabled;

        // Every accepted value acts on the recorder, even a repeat of the current one: 1 always
        // goes to BeginRecording and 0 to DiscardRecording.
        if (enabled == 1)
        {
            ActionRecorder.BeginRecording(ctx);
        }
        else
        {
            ActionRecorder.DiscardRecording(ctx);
        }

        return Finish(ctx);
    }

    /// <summary>
    /// Writes the default back when the stored value is out of range; ResolveEnabled only
    /// substitutes it in the returned value.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ActrecordEnabled))
            settings.ActrecordEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ActrecordEnabled))
            return DefaultEnabled;
        return settings.ActrecordEnabled;
    }

    /// <summary>
    /// ON and OFF match in any case, while 1 and 0 must match exactly. Other text is tried as an
    /// integer in the invariant culture and then in the current one. Example: "+1" parses to 1 and
    /// is accepted, while "5" parses but fails the 0..1 check and returns false.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string text = input.Trim();
        if (text.Equals("ON", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            enabled = 1;
            return true;
        }
        if (text.Equals("OFF", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            enabled = 0;
            return true;
        }

        bool parsed = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled);
        return parsed && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        // Uses the resolved value, so an invalid stored value is reported as 0 (off).
        return $"ACTRECORD hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.ActrecordLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"ACTRECORD = {ResolveEnabled(settings)} (1 mở bản ghi mới, 0 bỏ bản ghi; ACTSTOP để dừng và lưu macro).";
    }
}

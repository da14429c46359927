/*
 * Holds a 0-or-1 full-screen flag in the shared DraftingSettings and reports it. Typed text is
 * parsed by TryParseInput and checked by IsValidEnabled, then stored; Finish marks the last run,
 * echoes the value and redraws. Enter or blank text only reports the current state through
 * ReportCurrent. A stored value outside 0 and 1 is read as DefaultEnabled by ResolveEnabled and is
 * overwritten with it by EnsureDefaults, which both ReportCurrent and Finish call before
 * formatting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FSMODE — full-screen mode flag (0/1, ON/OFF). Stores
/// <see cref="DraftingSettings.FsmodeEnabled"/>; this command only records a
/// 0/1/ON/OFF flag. Persist + echo only.
/// </summary>
public sealed class FsmodeCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "FSMODE";

    public override void Start(CommandContext ctx)
    {
        // Reads through ResolveEnabled, so an out-of-range stored value never reaches the prompt;
        // a stored 7 shows as <0>.
        var enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"FSMODE (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it takes the report-only path instead of throwing.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);
        // Rejected input leaves the settings untouched and returns Continue, so the command keeps
        // prompting.
        if (!TryParseInput(trimmed, out var enabled)
            || !IsValidEnabled(enabled))
        {
            ctx.Msg("FSMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.FsmodeEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FSMODE: đã hủy.");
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
        // The last-run flag is set only after EnsureDefaults, so a recorded run always comes with
        // a valid stored value.
        ctx.Settings.FsmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current value, or DefaultEnabled when the stored one is invalid, and marks
    /// the run without asking for input.
    /// </summary>
    public static CommandResult RunFsmode(CommandContext ctx) =>
        RunFsmode(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunFsmode(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("FSMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.FsmodeEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.FsmodeEnabled))
            settings.FsmodeEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings) =>
        IsValidEnabled(settings.FsmodeEnabled)
            ? settings.FsmodeEnabled
            : DefaultEnabled;

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Only the exact words ON and OFF, in any case, and the single digits match here; other
        // spellings fall through to the integer parse below.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
        {
            enabled = 1;
            return true;
        }
        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
        {
            enabled = 0;
            return true;
        }
        // Invariant culture is tried first, then the current culture. Either way "01" or "+1"
        // parses to 1 and is accepted, while "2" parses but fails the range check.
        if (int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out enabled))
        {
            return IsValidEnabled(enabled);
        }
        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values outside 0 and 1 are printed as the bare number, so 5 becomes "5".
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// ResolveEnabled is called for both the number and the on/off word, so the two always agree
    /// even when the stored value is invalid.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"FSMODE hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), " +
        $"lastRun={(settings.FsmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FSMODE = {ResolveEnabled(settings)}.";
}

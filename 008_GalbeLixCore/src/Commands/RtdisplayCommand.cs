/*
 * Switches the RTDISPLAY setting, stored as the integer RtdisplayEnabled, between 0 and 1, with a
 * default of 1. The flow matches the rollover toggle: Start prompts with the resolved value, and
 * Enter or blank input reports. Input accepted by TryParseInput and IsValidEnabled is stored, then
 * Finish marks the last-run flag, prints the result and redraws. ResolveEnabled returns 1 for any
 * out-of-range stored value without writing it. EnsureDefaults persists that fallback. The static
 * RunRtdisplay overloads apply a value without prompting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class RtdisplayCommand : CadCommandBase
{
    /// <summary>
    /// The fallback for an invalid stored value, so a bad setting reads as on.
    /// </summary>
    public const int DefaultEnabled = 1;

    public override string Name => "RTDISPLAY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"RTDISPLAY (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return OnEnter(ctx);
        }

        // Invalid input leaves the stored value unchanged and keeps the prompt open.
        if (!TryParseInput(raw, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("RTDISPLAY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.RtdisplayEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RTDISPLAY: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs first so the recorded message never shows a value that settings do not
    /// hold.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.RtdisplayLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value. A stored 3 is rewritten as 1 and counted as a run.
    /// </summary>
    public static CommandResult RunRtdisplay(CommandContext ctx)
        => RunRtdisplay(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunRtdisplay(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("RTDISPLAY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.RtdisplayEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // For example a stored -1 becomes 1. Values 0 and 1 are left alone.
        if (!IsValidEnabled(settings.RtdisplayEnabled))
        {
            settings.RtdisplayEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.RtdisplayEnabled))
        {
            return DefaultEnabled;
        }

        return settings.RtdisplayEnabled;
    }

    /// <summary>
    /// The out value starts at 0, not DefaultEnabled, so a failed parse of blank input yields 0.
    /// After the ON/OFF and "1"/"0" keywords, it tries an integer parse in the invariant culture
    /// and then the current culture. "+1" parses to 1 and is accepted. "5" returns false with
    /// enabled set to 5.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var raw = input.Trim();
        if (raw.Equals("ON", StringComparison.OrdinalIgnoreCase) || raw == "1")
        {
            enabled = 1;
            return true;
        }

        if (raw.Equals("OFF", StringComparison.OrdinalIgnoreCase) || raw == "0")
        {
            enabled = 0;
            return true;
        }

        return (int.TryParse(
                    raw,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out enabled) ||
                int.TryParse(
                    raw,
                    NumberStyles.Integer,
                    CultureInfo.CurrentCulture,
                    out enabled)) &&
               IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    /// <summary>
    /// An out-of-range value is printed as the plain number with no label.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// The on/off word is derived from the resolved value, so an invalid stored value is reported
    /// as "1 (on)".
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"RTDISPLAY hiện tại: enabled={ResolveEnabled(settings)} " +
           $"({(ResolveEnabled(settings) == 1 ? "on" : "off")}), " +
           $"lastRun={(settings.RtdisplayLastRun ? "true" : "false")}";

    /// <summary>
    /// Shows the resolved number, which after Finish's EnsureDefaults always matches the stored
    /// value.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"RTDISPLAY = {ResolveEnabled(settings)}.";
}

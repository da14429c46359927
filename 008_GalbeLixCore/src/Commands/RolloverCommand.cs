/*
 * Switches the rollover setting, stored as the integer RolloverEnabled, between 0 and 1. Start
 * prompts with the resolved value. Enter or blank input reports the status. Text parsed by
 * TryParseInput and checked by IsValidEnabled is stored, and then Finish marks the last-run flag,
 * prints the result and redraws. ResolveEnabled reads the setting and falls back to 0 when it is
 * out of range. EnsureDefaults writes that fallback back into settings. The static RunRollover
 * overloads apply a value without the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class RolloverCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "ROLLOVER";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"ROLLOVER (0=off, 1=on, ON/OFF) <{current}>:";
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

        // A rejected value leaves the setting unchanged and keeps the prompt open.
        if (!TryParseInput(raw, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("ROLLOVER: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.RolloverEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ROLLOVER: đã hủy.");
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
        ctx.Settings.RolloverLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value. A stored out-of-range value such as 7 is written back as 0
    /// and recorded as a run.
    /// </summary>
    public static CommandResult RunRollover(CommandContext ctx)
        => RunRollover(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunRollover(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("ROLLOVER: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.RolloverEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Repairs the stored value in place, for example 5 becomes DefaultEnabled, 0.
        // ResolveEnabled gives the same fallback but never writes.
        if (!IsValidEnabled(settings.RolloverEnabled))
        {
            settings.RolloverEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.RolloverEnabled))
        {
            return DefaultEnabled;
        }

        return settings.RolloverEnabled;
    }

    /// <summary>
    /// Checks keywords first, case-insensitive ON/OFF or the literals "1"/"0". Next it tries an
    /// integer parse in the invariant culture, then in the current culture. So "01" parses to 1 and
    /// is accepted. "2" parses but fails the range check: the result is false while the out value
    /// holds 2, not the default.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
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
    /// An out-of-range value is shown as the bare number with no on/off label.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// Uses ResolveEnabled, so an invalid stored value shows as "0 (off)" even before
    /// EnsureDefaults repairs it.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"ROLLOVER hiện tại: enabled={ResolveEnabled(settings)} " +
           $"({(ResolveEnabled(settings) == 1 ? "on" : "off")}), " +
           $"lastRun={(settings.RolloverLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"ROLLOVER = {ResolveEnabled(settings)}.";
}

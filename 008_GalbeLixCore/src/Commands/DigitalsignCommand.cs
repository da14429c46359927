/*
 * Lets the user view or set the 0/1 on-off flag in DraftingSettings.DigitalsignEnabled. Start
 * shows the current value. Typed text goes through TryParseInput and, when valid, is stored and
 * passed to Finish, which sets DigitalsignLastRun, echoes the value and requests a redraw. Blank
 * input or Enter only reports status. ResolveEnabled reads an out-of-range stored value as
 * DefaultEnabled, and EnsureDefaults writes that fallback back before any report or finish.
 */
using System.Globalization;

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIGITALSIGN — drawing digital signature / validation status flag.
/// </summary>
public sealed class DigitalsignCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "DIGITALSIGN";

    public override void Start(CommandContext ctx)
    {
        var cur = ResolveEnabled(ctx.Settings);
        Prompt = $"DIGITALSIGN (0=off, 1=on, ON/OFF) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text is treated as empty, so it reports status instead of throwing.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // On invalid input the command returns Continue, so the prompt stays open and nothing is
        // stored.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("DIGITALSIGN: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DigitalsignEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIGITALSIGN: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Repairs an invalid stored flag before printing, so a stored 7 is reset to 0 and reported as
    /// off.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set only when a value is recorded, never by a plain status report.
        ctx.Settings.DigitalsignLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved current value, so a stored 7 becomes 0 and is recorded as a run.
    /// </summary>
    public static CommandResult RunDigitalsign(CommandContext ctx)
        => RunDigitalsign(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunDigitalsign(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("DIGITALSIGN: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DigitalsignEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.DigitalsignEnabled))
            settings.DigitalsignEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.DigitalsignEnabled) ? settings.DigitalsignEnabled : DefaultEnabled;

    /// <summary>
    /// Returns true only for 0 or 1. On false the caller should ignore enabled, which may hold a
    /// parsed out-of-range number such as 5.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The word comparisons ignore case, so "on", "On" and "ON" all give 1.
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

        // Falls back to numeric parsing, first with invariant culture and then with current
        // culture, which reads "01" as 1. Anything that parses outside 0–1 is rejected.
        return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
               && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Both the number and the on/off word come from ResolveEnabled, so a stored 7 shows as
    /// enabled=0 (off). lastRun prints the raw flag.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"DIGITALSIGN hiện tại: enabled={(ResolveEnabled(settings))} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.DigitalsignLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DIGITALSIGN = {(ResolveEnabled(settings))}.";
}

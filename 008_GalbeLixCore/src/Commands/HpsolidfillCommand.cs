/*
 * Reads, validates and stores the HPSOLIDFILL on/off flag in DraftingSettings, either
 * interactively or through the static RunHpsolidfill overloads. Accepted input is written to
 * HpsolidfillEnabled and then passed to Finish, which normalizes, sets HpsolidfillLastRun, reports
 * and redraws. Empty input only reports the status. An invalid stored value reads as on via
 * ResolveEnabled and is written back as on by EnsureDefaults.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Drafting session HPSOLIDFILL — boolean enabled (0/1): on = solid fill pattern for hatch. Main-thread DI safe.
/// </summary>
public sealed class HpsolidfillCommand : CadCommandBase
{
    /// <summary>
    /// Used for any stored value other than 0 or 1, so an out-of-range setting reads as on.
    /// </summary>
    public const int DefaultEnabled = 1;

    public override string Name => "HPSOLIDFILL";

    public override void Start(CommandContext ctx)
    {
        // The prompt default comes from ResolveEnabled, so nothing is written until input is
        // accepted.
        var enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"HPSOLIDFILL (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Input like "2" or "yes" is rejected here with Continue and the stored flag is kept.
        if (!TryParseInput(raw, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("HPSOLIDFILL: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpsolidfillEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPSOLIDFILL: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults writes back over a bad stored value, so pressing Enter with a stored 5
        // saves it as 1.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HpsolidfillLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value and marks a run, e.g. a stored -1 is saved as 1.
    /// </summary>
    public static CommandResult RunHpsolidfill(CommandContext ctx) =>
        RunHpsolidfill(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunHpsolidfill(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("HPSOLIDFILL: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpsolidfillEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpsolidfillEnabled))
            settings.HpsolidfillEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpsolidfillEnabled))
            return DefaultEnabled;
        return settings.HpsolidfillEnabled;
    }

    public static bool TryParseInput(string? input, out int enabled)
    {
        // Starts at 0 rather than DefaultEnabled, and callers check only the return value.
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Keyword and single-digit forms are matched after trimming, so " on " and "1 " both give
        // 1.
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

        // Numeric forms such as "00" or "+0" reach this path and parse to 0, while "2" parses but
        // fails the range check below.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }
        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled == 0 || enabled == 1;

    /// <summary>
    /// Labels 0 and 1 with off/on, and prints any other int as plain invariant digits.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// ResolveEnabled is called twice with the same settings and yields the same value both times.
    /// lastRun shows HpsolidfillLastRun, which Finish sets to true.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HPSOLIDFILL hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.HpsolidfillLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HPSOLIDFILL = {ResolveEnabled(settings)}.";
}

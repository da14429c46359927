/*
 * Turns GRIPTIPS on or off through ctx.Settings.GriptipsEnabled, stored as 0 or 1, and marks the
 * command as run. Input may be ON/OFF or a number. TryParseInput maps the keywords to 1 and 0 and
 * range-checks numbers, and OnText repeats the check before committing through Finish. Enter or
 * blank input only reports the status. An invalid stored value is replaced by DefaultEnabled (1),
 * written back by EnsureDefaults or substituted for display by ResolveEnabled.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class GriptipsCommand : CadCommandBase
{
    public const int DefaultEnabled = 1;

    public override string Name => "GRIPTIPS";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveEnabled(ctx.Settings);
        Prompt = $"GRIPTIPS (0=off, 1=on, ON/OFF) <{n.ToString(CultureInfo.InvariantCulture)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Parse failures and out-of-range numbers both re-prompt, so "2" leaves the setting
        // unchanged and the command still running.
        if (!TryParseInput(input, out int n) || !IsValidEnabled(n))
        {
            ctx.Msg($"{Name}: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.GriptipsEnabled = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIPTIPS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Normalizes the stored value, sets the last-run flag, then echoes the resolved value and
    /// redraws; Start, OnText and RunGriptips all end up here or in ReportCurrent.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GriptipsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunGriptips(CommandContext ctx)
        => RunGriptips(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>
    /// Validates before writing, so an invalid value returns Continue and the settings stay as they
    /// were.
    /// </summary>
    public static CommandResult RunGriptips(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("GRIPTIPS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.GriptipsEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.GriptipsEnabled))
            settings.GriptipsEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.GriptipsEnabled) ? settings.GriptipsEnabled : DefaultEnabled;

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // ON/OFF and the bare digits match directly. Other numerals such as "+1" reach the integer
        // parse below and are still accepted if they give 0 or 1.
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1")
        {
            enabled = 1;
            return true;
        }

        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0")
        {
            enabled = 0;
            return true;
        }

        // The invariant culture is tried before the current one, and the final range check rejects
        // any integer other than 0 or 1.
        return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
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
    /// The on/off label comes from whether the resolved value equals 1, so an invalid stored value
    /// shows as the default, 1 (on).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GRIPTIPS hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), " +
           $"lastRun={(settings.GriptipsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GRIPTIPS = {ResolveEnabled(settings)}.";
}

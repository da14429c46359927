/*
 * Switches island detection mode on or off through DraftingSettings.HpislanddetectionmodeEnabled,
 * an int that must be 0 or 1 and falls back to 1, so an out-of-range value such as 2 reads as on.
 * Start prompts with the resolved flag and prints status. Enter only reports, and typed text is
 * parsed, stored and handed to Finish. Finish repairs an invalid stored flag, sets
 * HpislanddetectionmodeLastRun, prints the flag and calls Redraw. RunHpislanddetectionmode applies
 * a given flag under the same check.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpislanddetectionmodeCommand : CadCommandBase
{
    public const int DefaultEnabled = 1;

    public override string Name => "HPISLANDDETECTIONMODE";

    public override void Start(CommandContext ctx)
    {
        // The prompt uses the resolved flag, so a stored 7 shows as <1> without changing settings.
        int display = ResolveEnabled(ctx.Settings);
        Prompt = $"HPISLANDDETECTIONMODE (0=off, 1=on, ON/OFF) <{display}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return OnEnter(ctx);

        // TryParseInput already limits results to 0 or 1, and this second check repeats that rule.
        // Either failure returns Continue with the setting unchanged.
        if (!TryParseInput(trimmed, out var parsed) || !IsValidEnabled(parsed))
        {
            ctx.Msg("HPISLANDDETECTIONMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpislanddetectionmodeEnabled = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPISLANDDETECTIONMODE: đã hủy.");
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
        ctx.Settings.HpislanddetectionmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHpislanddetectionmode(CommandContext ctx)
        => RunHpislanddetectionmode(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunHpislanddetectionmode(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("HPISLANDDETECTIONMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpislanddetectionmodeEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpislanddetectionmodeEnabled))
            settings.HpislanddetectionmodeEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.HpislanddetectionmodeEnabled) ? settings.HpislanddetectionmodeEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        // enabled starts at 0, so every early false return reports 0. A number that parses but is
        // out of range, like 5, returns false with enabled left at 5.
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // "ON" and "OFF" match in any letter case, and the literal digits are checked before
        // numeric parsing.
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

        // The numeric fallback accepts forms such as "01" or "+0" once they parse to 0 or 1, while
        // "1.0" fails because Integer style has no decimal point.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

    public static string FormatStatus(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        // With the flag on this prints enabled=1 (on) followed by the LastRun flag as true or
        // false.
        return $"HPISLANDDETECTIONMODE hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.HpislanddetectionmodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        return $"HPISLANDDETECTIONMODE = {enabled}.";
    }
}

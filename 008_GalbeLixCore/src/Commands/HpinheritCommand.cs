/*
 * Turns the HPINHERIT flag on or off through DraftingSettings.HpinheritEnabled, an int that must
 * be 0 or 1 and falls back to 0. Start prompts with the resolved flag and prints status. Enter
 * only reports, and typed text is parsed by TryParseInput, stored and passed to Finish. Finish
 * repairs an invalid stored flag, sets HpinheritLastRun, prints the flag and calls Redraw.
 * RunHpinherit applies a given flag under the same check, or re-applies the resolved flag when
 * called without one.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpinheritCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "HPINHERIT";

    public override void Start(CommandContext ctx)
    {
        int display = ResolveEnabled(ctx.Settings);
        Prompt = $"HPINHERIT (0=off, 1=on, ON/OFF) <{display}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input reports the flag and completes without changing it.
        if (trimmed.Length == 0) return OnEnter(ctx);

        // TryParseInput already refuses values other than 0 and 1, so the second check repeats
        // that rule. Both failures give the same message and return Continue.
        if (!TryParseInput(trimmed, out var parsed) || !IsValidEnabled(parsed))
        {
            ctx.Msg("HPINHERIT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpinheritEnabled = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPINHERIT: đã hủy.");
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
        ctx.Settings.HpinheritLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHpinherit(CommandContext ctx)
        => RunHpinherit(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunHpinherit(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("HPINHERIT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpinheritEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpinheritEnabled))
            settings.HpinheritEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.HpinheritEnabled) ? settings.HpinheritEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Keywords match case-insensitively, so "on", "On" and "ON" all give 1. The literal "1" is
        // matched before any number parsing.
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

        // Other numeric forms still parse, so "+1" or "01" become 1 and are accepted, while "2"
        // parses but then fails IsValidEnabled and returns false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    /// <summary>
    /// Maps the flag to text and falls back to the bare number. FormatStatus builds its on/off text
    /// inline rather than calling this method.
    /// </summary>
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
        // Any resolved value other than 1 prints as off, and since ResolveEnabled yields only 0 or
        // 1, that means exactly 0.
        return $"HPINHERIT hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.HpinheritLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        return $"HPINHERIT = {enabled}.";
    }
}

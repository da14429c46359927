/*
 * Stores an on/off switch as the integer 0 or 1 in DraftingSettings.VtenableEnabled, defaulting to
 * 0. Typed text goes through TryParseInput, which accepts ON/OFF words and digits. Finish then
 * writes the value, sets the last-run flag, prints it and redraws, while Enter only reports.
 * RunVtenable takes an integer directly and applies the same 0-or-1 check. Displayed values come
 * from ResolveEnabled, so any other stored number is shown as 0.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class VtenableCommand : CadCommandBase
{
    public override string Name => "VTENABLE";

    public const int DefaultEnabled = 0;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"VTENABLE (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        // Inputs such as "2" or "yes" fail here, leave the setting unchanged and return Continue
        // after the hint.
        if (!TryParseInput(trimmed, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("VTENABLE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.VtenableEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VTENABLE: đã hủy.");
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
        ctx.Settings.VtenableLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunVtenable(CommandContext ctx) =>
        RunVtenable(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunVtenable(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("VTENABLE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.VtenableEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.VtenableEnabled))
            settings.VtenableEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.VtenableEnabled))
            return DefaultEnabled;
        return settings.VtenableEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();

        // The word forms ignore case, so "on", "On" and "ON" all give 1. The digit forms are
        // compared exactly before any numeric parsing.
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

        // The numeric fallback catches forms the exact checks miss, such as "+1" or "01", which
        // both parse to 1. "2" parses but is then rejected by IsValidEnabled.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Labels 0 and 1 with their meaning and prints any other value as plain invariant digits, e.g.
    /// 3 → "3".
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int n = ResolveEnabled(settings);
        // n comes from ResolveEnabled and so is 0 or 1, and the on/off label follows it. A stored
        // 7 therefore prints "enabled=0 (off)".
        return $"VTENABLE hiện tại: enabled={n} ({(n == 1 ? "on" : "off")}), " +
               $"lastRun={(settings.VtenableLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        $"VTENABLE = {ResolveEnabled(settings)}.";
}

/*
 * Keeps the LOGFILEMODE switch in DraftingSettings as an integer 0 or 1, set either by number or
 * by ON/OFF. OnText and both RunLogfilemode overloads validate the value first and then share
 * Finish. Finish normalizes the stored value, sets LogfilemodeLastRun, prints the new value and
 * redraws. Enter or blank input only reports through ReportCurrent. Reads go through
 * ResolveEnabled, so a stored value other than 0 or 1 is shown as DefaultEnabled and written as
 * DefaultEnabled on the next report or finish.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOGFILEMODE: 0 hoặc 1 (hoặc ON/OFF); mặc định 0.
/// </summary>
public sealed class LogfilemodeCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "LOGFILEMODE";

    public override void Start(CommandContext ctx)
    {
        int enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"LOGFILEMODE (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // TryParseInput already range-checks its numeric branch. Both checks must pass before the
        // setting changes; otherwise the prompt stays open.
        if (!TryParseInput(trimmed, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("LOGFILEMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.LogfilemodeEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOGFILEMODE: đã hủy.");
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
        ctx.Settings.LogfilemodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunLogfilemode(CommandContext ctx)
    {
        // Writes back the resolved value, so a stored 5 is replaced by 0 and recorded as a run.
        return RunLogfilemode(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunLogfilemode(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("LOGFILEMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.LogfilemodeEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.LogfilemodeEnabled))
            settings.LogfilemodeEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        return IsValidEnabled(settings.LogfilemodeEnabled) ? settings.LogfilemodeEnabled : DefaultEnabled;
    }

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Keywords are matched case-insensitively, so "on", "On" and "ON" all give 1. The exact
        // strings "1" and "0" are accepted without parsing.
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

        // Reached for other numerals such as "01" or "+1", which parse to 1 and pass. "2" parses
        // but fails IsValidEnabled.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
    {
        return enabled is 0 or 1;
    }

    public static string FormatEnabled(int enabled)
    {
        // Labels 0 and 1 with their state and prints any other value as a plain invariant-culture
        // number.
        return enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        // ResolveEnabled returns only 0 or 1, so the text reads "on" exactly when the value is 1.
        return $"LOGFILEMODE hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), " +
               $"lastRun={(settings.LogfilemodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LOGFILEMODE = {ResolveEnabled(settings)}.";
    }
}

/*
 * Stores a 0/1 switch in the drafting settings, off (0) by default, using the same prompt, parse,
 * store and Finish flow as the other numeric switches. Text input is trimmed, mapped from 0, 1, ON
 * or OFF, and range-checked. Enter or an empty line only prints the status. Finish resets an
 * invalid stored value, sets the lastRun flag, prints the recorded value and redraws. The static
 * RunGtdefault overloads reach Finish without a prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>GTDEFAULT — numeric on/off setting.</summary>
public sealed class GtdefaultCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for any stored value that is not 0 or 1, both when reading and when EnsureDefaults
    /// repairs the settings.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "GTDEFAULT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"GTDEFAULT (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            // Whitespace-only text is treated as Enter and only reports the status.
            return OnEnter(ctx);
        }

        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("GTDEFAULT: dùng 0, 1, ON, hoặc OFF.");
            // Continue leaves the prompt open, so a typo does not end the command.
            return CommandResult.Continue;
        }

        ctx.Settings.GtdefaultEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GTDEFAULT: đã hủy.");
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
        // The flag is only set on this path; ReportCurrent leaves it unchanged.
        ctx.Settings.GtdefaultLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Headless run — set enabled when 0|1.</summary>
    public static CommandResult RunGtdefault(CommandContext ctx)
    {
        // With no argument, the current value is resolved and written back, so a stored 9 becomes
        // 0.
        return RunGtdefault(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunGtdefault(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("GTDEFAULT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.GtdefaultEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.GtdefaultEnabled))
        {
            settings.GtdefaultEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.GtdefaultEnabled))
        {
            return DefaultEnabled;
        }

        return settings.GtdefaultEnabled;
    }

    /// <summary>Parses 0, 1, ON, or OFF.</summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        // Null, empty or whitespace-only input fails, with enabled left at 0.
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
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

        // Fallback for numeric forms other than the bare digits: "+0" parses to 0, while "10"
        // parses but fails the range check below.
        if (!int.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out enabled)
            && !int.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out enabled))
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
        // Labels only 0 and 1; any other number is printed bare with invariant digits.
        return enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        // lastRun is written as lowercase true or false, chosen explicitly rather than formatted
        // from the bool.
        return $"GTDEFAULT hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.GtdefaultLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"GTDEFAULT = {ResolveEnabled(settings)}.";
    }
}

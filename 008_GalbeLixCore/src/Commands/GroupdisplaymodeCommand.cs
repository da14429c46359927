/*
 * Stores an on/off value as the integer 0 or 1 in the drafting settings and accepts 0, 1, ON or
 * OFF at the prompt. OnText and the static RunGroupdisplaymode overloads both validate and store
 * the value, then hand off to Finish. Finish resets an invalid stored value to the default of 0,
 * sets the lastRun flag, prints the new value and redraws. Enter or blank input only reports the
 * current state. ResolveEnabled reads without writing, so prompts and status text show the default
 * even while the settings still hold an invalid number.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>GROUPDISPLAYMODE — numeric group display mode setting.</summary>
public sealed class GroupdisplaymodeCommand : CadCommandBase
{
    /// <summary>
    /// Off by default; also the replacement for any stored value other than 0 or 1.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "GROUPDISPLAYMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"GROUPDISPLAYMODE (0=off, 1=on, ON/OFF) <{current}>:";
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
            // Whitespace-only text is trimmed to empty and handled exactly like Enter.
            return OnEnter(ctx);
        }

        // A parse failure or a value outside 0..1 prints the usage message and keeps the prompt
        // open for another try.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("GROUPDISPLAYMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.GroupdisplaymodeEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GROUPDISPLAYMODE: đã hủy.");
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
        // Only this path sets the flag; reporting the status leaves it unchanged.
        ctx.Settings.GroupdisplaymodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Headless run — set enabled when 0|1.</summary>
    public static CommandResult RunGroupdisplaymode(CommandContext ctx)
    {
        // Writes the effective value back: a stored 3 resolves to 0, which is valid and is then
        // saved through Finish.
        return RunGroupdisplaymode(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunGroupdisplaymode(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("GROUPDISPLAYMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.GroupdisplaymodeEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.GroupdisplaymodeEnabled))
        {
            settings.GroupdisplaymodeEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.GroupdisplaymodeEnabled))
        {
            return DefaultEnabled;
        }

        return settings.GroupdisplaymodeEnabled;
    }

    /// <summary>Parses 0, 1, ON, or OFF.</summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // ON and OFF are compared case-insensitively, so on, On and ON all give 1; the digit
        // checks are exact text matches.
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

        // Other numeric spellings fall back to integer parsing, invariant first and then current
        // culture: "01" or "+1" give 1, while "2" parses but fails the final range check.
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
        // Values outside 0..1 fall through to plain invariant digits with no on/off label.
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
        // Uses the resolved value, so an invalid stored number is shown as 0 (off) rather than as
        // itself.
        return $"GROUPDISPLAYMODE hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.GroupdisplaymodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"GROUPDISPLAYMODE = {ResolveEnabled(settings)}.";
    }
}

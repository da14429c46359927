/*
 * Reads and updates DraftingSettings.DyninfotipsEnabled, an on/off flag stored as 0 or 1, and sets
 * DyninfotipsLastRun when a value is applied. Typed text may be 0, 1, ON or OFF, decoded by
 * TryParseInput before Finish stores it and redraws. The static RunDyninfotips overloads accept an
 * int and follow the same validate-and-Finish path. Enter or blank input only reports the status.
 * ResolveEnabled treats any stored value other than 0 or 1 as 0 for display. EnsureDefaults writes
 * that 0 back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DYNINFOTIPS updates <see cref="DraftingSettings.DyninfotipsEnabled"/> and
/// <see cref="DraftingSettings.DyninfotipsLastRun"/>.
/// </summary>
public sealed class DyninfotipsCommand : CadCommandBase
{
    /// <summary>
    /// The default is 0, so an invalid stored flag such as 5 is shown and repaired as off.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "DYNINFOTIPS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"DYNINFOTIPS (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty, so it reaches OnEnter and only reports the status.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // A value is stored only if it was decoded and is 0 or 1. Anything else returns Continue
        // with the settings untouched.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("DYNINFOTIPS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DyninfotipsEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNINFOTIPS: đã hủy.");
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
        // LastRun is set only when a value is applied, not when the status is merely reported.
        ctx.Settings.DyninfotipsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the effective flag. For example, a stored 7 resolves to 0, which is then stored
    /// and marks LastRun.
    /// </summary>
    public static CommandResult RunDyninfotips(CommandContext ctx) =>
        RunDyninfotips(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunDyninfotips(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("DYNINFOTIPS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DyninfotipsEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.DyninfotipsEnabled))
            settings.DyninfotipsEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.DyninfotipsEnabled))
            return DefaultEnabled;
        return settings.DyninfotipsEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Keywords are matched without regard to case, so "on" and "On" both give 1. "1" and "0"
        // are matched as literal text before any numeric parsing.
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

        // Other numeric forms still work. For example, "01" parses to 1 and is accepted, while "2"
        // parses but fails IsValidEnabled, so false is returned.
        return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
               && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Adds an off/on label to 0 and 1. Any other number prints as its bare invariant digits.
    /// </summary>
    public static string FormatEnabled(int enabled) =>
        enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// The "on" word appears only when the resolved value is 1. An invalid stored value resolves to
    /// 0 and prints "enabled=0 (off)".
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"DYNINFOTIPS hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.DyninfotipsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DYNINFOTIPS = {ResolveEnabled(settings)}.";
}

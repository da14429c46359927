/*
 * Handles the SYSWINDOWS setting, a 0/1 flag kept on the drafting settings next to a flag that
 * records that the command has run. Interactive input goes Start, then OnText or OnEnter. Text is
 * parsed by TryParseInput and stored, and Finish then marks the run and redraws. A bare Enter only
 * reports the current state. The static RunSyswindows overloads give scripts the same
 * store-and-finish path without prompts. ResolveEnabled reads any stored value other than 0 or 1
 * as DefaultEnabled, and EnsureDefaults overwrites such a value with it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SYSWINDOWS — system variable flag (0=off, 1=on) kept in settings. No window APIs on Core.</summary>
public sealed class SyswindowsCommand : CadCommandBase
{
    /// <summary>
    /// Value used whenever the stored flag is outside 0–1, both when it is read and when it is
    /// repaired.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "SYSWINDOWS";

    public override void Start(CommandContext ctx)
    {
        int enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"SYSWINDOWS (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input is treated like Enter, so the command reports the state and
        // completes without changing it.
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        // Both checks are needed because TryParseInput can leave a parsed number such as 2 in
        // enabled while returning false. An invalid entry keeps the command running so the user
        // can retry.
        if (!TryParseInput(trimmed, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("SYSWINDOWS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SyswindowsEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SYSWINDOWS: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>No argument: echo current state.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Record SYSWINDOWS run; settings hold the enabled flag.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // This is set on every successful store, even when the value did not change, and
        // FormatStatus reports it as lastRun.
        ctx.Settings.SyswindowsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Batch/script: SYSWINDOWS 0|1 or ON|OFF.</summary>
    public static CommandResult RunSyswindows(CommandContext ctx)
    {
        // Re-stores the current value, with an invalid stored value normalized to 0, and records a
        // run.
        return RunSyswindows(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunSyswindows(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("SYSWINDOWS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SyswindowsEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.SyswindowsEnabled))
            settings.SyswindowsEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.SyswindowsEnabled))
            return DefaultEnabled;
        return settings.SyswindowsEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        // Preset so that every false return leaves enabled at 0.
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // The keywords compare case-insensitively, so "on", "On" and "ON" all give 1.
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

        // Numeric fallback for forms such as "+1" or "01". Both cultures are tried and the result
        // counts only if it is 0 or 1, so "2" parses but returns false.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return IsValidEnabled(enabled);
        }

        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        // Reads through ResolveEnabled, so an out-of-range stored value shows as 0 (off) without
        // being repaired.
        return $"SYSWINDOWS hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.SyswindowsLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SYSWINDOWS = {ResolveEnabled(settings)}.";
}

/*
 * Runs the APPSTORE command, which stores a 0/1 enabled flag in the drafting settings and marks
 * that the command has run. Start shows the current value. Typed text is parsed by TryParseInput
 * and checked by IsValidEnabled, then Finish sets AppstoreLastRun, echoes the stored value and
 * redraws. ResolveEnabled reads any stored value outside 0 and 1 as DefaultEnabled, and
 * EnsureDefaults writes that default back before reporting or finishing. RunAppstore lets other
 * code apply a value without the prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APPSTORE — persist app-store widget visibility.
/// </summary>
public sealed class AppstoreCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored setting is not 0 or 1, and as the starting out value while parsing.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "APPSTORE";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so a stored value outside 0 and 1 appears as the
        // default rather than as its raw number.
        var cur = ResolveEnabled(ctx.Settings);
        Prompt = $"APPSTORE (0=off, 1=on, ON/OFF) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, and empty input acts like Enter: it reports and completes
        // without changing the setting.
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // On failure the command keeps running so the user can retype; for example, "2" parses as
        // an integer but is rejected.
        if (!TryParseInput(input, out int count) || !IsValidEnabled(count))
        {
            ctx.Msg("APPSTORE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppstoreEnabled = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("APPSTORE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes the default back, so the settings hold a valid value even after a plain report.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set even when the stored value did not change.
        ctx.Settings.AppstoreLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reapplies the resolved current value, so this only normalizes the setting and marks the run.
    /// </summary>
    public static CommandResult RunAppstore(CommandContext ctx)
        => RunAppstore(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunAppstore(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("APPSTORE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppstoreEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.AppstoreEnabled))
            settings.AppstoreEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.AppstoreEnabled))
            return DefaultEnabled;
        return settings.AppstoreEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string s = input.Trim();
        // Keywords are matched case-insensitively, so "on", "On" and "1" all give 1.
        if (s.Equals("ON", StringComparison.OrdinalIgnoreCase) || s == "1")
        {
            enabled = 1;
            return true;
        }

        if (s.Equals("OFF", StringComparison.OrdinalIgnoreCase) || s == "0")
        {
            enabled = 0;
            return true;
        }

        // Other integers are tried in the invariant culture, then in the current culture; " 01"
        // gives 1 and succeeds, while "5" parses but returns false, leaving enabled at 5 rather
        // than the default.
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) ||
            int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return IsValidEnabled(enabled);
        }

        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are printed as plain invariant numbers.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        return $"APPSTORE hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), " +
               $"lastRun={(settings.AppstoreLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        return $"APPSTORE = {enabled} (chưa mở App Store panel).";
    }
}

/*
 * Stores a 0/1 status bar flag in DraftingSettings from a command prompt, using the same Start,
 * OnText/OnEnter and Finish flow as STARTUPTODAY. Input may be 0, 1, ON or OFF, with the words
 * matched in any letter case. Unlike the count commands, the fallback for an out-of-range stored
 * value is 0 (off). ResolveEnabled applies that fallback on read, and EnsureDefaults writes it
 * back whenever ReportCurrent or Finish runs.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// STATUSBAR — toggle status bar with integer option 0/1.
/// Persists the integer only; the status bar UI is not opened.
/// </summary>
public sealed class StatusbarCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for any stored value outside 0–1; a stored -3 is therefore shown and saved as 0
    /// (off).
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "STATUSBAR";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        // The prompt shows the resolved value, so an invalid stored value appears here as 0 while
        // the field itself stays unchanged until EnsureDefaults runs.
        Prompt = $"STATUSBAR (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // A parse failure and an out-of-range number such as 2 both land here, and the setting is
        // left unchanged.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("STATUSBAR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.StatusbarEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STATUSBAR: đã hủy.");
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
        // LastRun is set only on this success path; invalid input and Enter-only reports never
        // touch it.
        ctx.Settings.StatusbarLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current resolved value; for example, a stored 9 becomes 0 and is recorded
    /// through Finish.
    /// </summary>
    public static CommandResult RunStatusbar(CommandContext ctx)
        => RunStatusbar(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunStatusbar(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("STATUSBAR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.StatusbarEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.StatusbarEnabled))
        {
            settings.StatusbarEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        return IsValidEnabled(settings.StatusbarEnabled) ? settings.StatusbarEnabled : DefaultEnabled;
    }

    public static bool TryParseInput(string? input, out int enabled)
    {
        // enabled starts at 0, so the out value is defined even when blank input returns false.
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Keyword and literal checks run before numeric parsing, and ON/OFF match in any letter
        // case, such as "on" or "Off".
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

        // Fallback for other integer spellings: "+1" or "01" parse to 1 and pass, while "2" parses
        // but fails the range test and returns false with 2 left in enabled.
        return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is >= 0 and <= 1;

    /// <summary>
    /// Maps 0 and 1 to labelled text and prints any other value as a plain invariant-culture
    /// number.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Both the number and its on/off label come from ResolveEnabled, so they always agree, even
    /// when the stored field is invalid.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"STATUSBAR hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.StatusbarLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"STATUSBAR = {ResolveEnabled(settings)} (chưa mở status bar UI).";
}

/*
 * Lets the user view or set a 0/1 switch kept in DraftingSettings.ProxynoticeEnabled, which
 * defaults to 0, by typing 0, 1, ON or OFF. OnText parses with TryParseInput, stores an accepted
 * value and calls Finish. Finish repairs an out-of-range stored value, sets ProxynoticeLastRun,
 * prints the value and redraws. Enter or blank text only reports the current state. The
 * RunProxynotice overloads give callers outside the prompt the same validate, store and finish
 * path.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ProxynoticeCommand : CadCommandBase
{
    /// <summary>
    /// The valid range 0–1 is written directly in IsValidEnabled, not held in constants here, so
    /// any change to the range has to be made in that method.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "PROXYNOTICE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"PROXYNOTICE (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Either a parse failure or an out-of-range value gives the same message and returns
        // Continue, keeping the prompt open.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("PROXYNOTICE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // Stored before Finish, so Finish's repair step keeps the new value and the recorded
        // message reports it.
        ctx.Settings.ProxynoticeEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PROXYNOTICE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// The shared success tail: repair, mark lastRun, message, redraw, then it always returns
    /// Completed.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ProxynoticeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Passes the resolved value, which is always 0 or 1, so this overload always reaches Finish.
    /// </summary>
    public static CommandResult RunProxynotice(CommandContext ctx)
        => RunProxynotice(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>
    /// A value outside 0–1 leaves the setting untouched and returns Continue.
    /// </summary>
    public static CommandResult RunProxynotice(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("PROXYNOTICE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ProxynoticeEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ProxynoticeEnabled))
            settings.ProxynoticeEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.ProxynoticeEnabled)
            ? settings.ProxynoticeEnabled
            : DefaultEnabled;

    /// <summary>
    /// Exact "1" or "0" and case-insensitive ON or OFF are matched first. Any other text falls
    /// through to a numeric parse, invariant culture first and then the current culture, so "+1"
    /// and "01" also give 1. On false, enabled holds either DefaultEnabled or an out-of-range
    /// parsed number such as 2.
    /// </summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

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

        return (int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out enabled)
                || int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.CurrentCulture, out enabled))
               && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is >= 0 and <= 1;

    /// <summary>
    /// Number with label; a value outside 0–1 falls back to the bare number.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// The label reads "on" only when the resolved value is 1. An invalid stored value shows as "0
    /// (off)" without being written back.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PROXYNOTICE hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.ProxynoticeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PROXYNOTICE = {ResolveEnabled(settings)}.";
}

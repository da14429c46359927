/*
 * Lets the user view or set a 0/1 switch kept in DraftingSettings.ProxyboxCount, which defaults to
 * 0, by typing 0, 1, ON or OFF. OnText parses with TryParseCount and passes the result to
 * SetProxybox, which checks the range again, stores the value and calls Finish. Finish repairs any
 * out-of-range stored value, sets ProxyboxLastRun, prints the value with its label and redraws.
 * Enter or blank text only reports, through EnsureDefaults and FormatStatus. The RunProxybox
 * overloads give callers outside the prompt the same path, and the overload without arguments
 * re-applies the resolved current value.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ProxyboxCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PROXYBOX";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"PROXYBOX (0=off, 1=on) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // A rejected entry returns Continue, so the prompt stays open; an accepted one always
        // completes through SetProxybox.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("PROXYBOX: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        return SetProxybox(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PROXYBOX: đã hủy.");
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
        ctx.Settings.ProxyboxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Checks the range itself, so it can be called with any integer; on failure the setting is
    /// left untouched and the command stays open.
    /// </summary>
    public static CommandResult SetProxybox(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PROXYBOX: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.ProxyboxCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// The resolved value is always 0 or 1, so this call always finishes and sets lastRun.
    /// </summary>
    public static CommandResult RunProxybox(CommandContext ctx)
        => RunProxybox(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunProxybox(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PROXYBOX: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.ProxyboxCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the default over an out-of-range stored value; ResolveCount gives the same number
    /// without writing.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ProxyboxCount))
            settings.ProxyboxCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ProxyboxCount)
            ? settings.ProxyboxCount
            : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Switch names are checked before numbers, so "on" becomes 1 without reaching
        // int.TryParse.
        if (TryParseSwitchName(trimmed, out count))
            return true;
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number outside 0–1 returns false while count keeps the parsed number, so "2" leaves
        // count at 2.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both comparisons ignore case, so "on", "On" and "oN" all give 1. On false, count is
    /// DefaultCount, which TryParseCount then overwrites with its numeric parse.
    /// </summary>
    public static bool TryParseSwitchName(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Off", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("On", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Short label used by FormatStatus; a value outside 0–1 falls back to the bare number.
    /// </summary>
    public static string CountToLabel(int count)
        => count switch
        {
            0 => "off",
            1 => "on",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Number and label used by FormatRecorded, so typing "on" ends with "PROXYBOX = 1 (on).".
    /// </summary>
    public static string FormatCount(int count)
        => count switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// ResolveCount supplies both the number and the label, so they always agree, and an invalid
    /// stored value shows as "0 (off)" without being written.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PROXYBOX hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.ProxyboxLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PROXYBOX = {FormatCount(ResolveCount(settings))}.";
}

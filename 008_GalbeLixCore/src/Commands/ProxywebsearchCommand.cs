/*
 * Lets the user view or set a 0/1 switch kept in DraftingSettings.ProxywebsearchCount, which
 * defaults to 1, by typing 0, 1, ON or OFF. OnText parses with TryParseCount and passes the result
 * to SetProxywebsearch, which checks the range again, stores the value and calls Finish. Finish
 * repairs an out-of-range stored value, sets ProxywebsearchLastRun, prints the value with its
 * label and redraws. Enter or blank text only reports the state. The RunProxywebsearch overloads
 * give callers outside the prompt the same path.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ProxywebsearchCommand : CadCommandBase
{
    /// <summary>
    /// Used both to repair and to display an out-of-range stored value, so a stored 4 reads as 1
    /// ("on").
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PROXYWEBSEARCH";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"PROXYWEBSEARCH (0=off, 1=on) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>
    /// Blank or null text is handled as Enter. A rejected entry returns Continue, so the user can
    /// retype; an accepted value always completes.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("PROXYWEBSEARCH: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        return SetProxywebsearch(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PROXYWEBSEARCH: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Every successful set ends here, in this order: repair, lastRun flag, message, redraw. It
    /// returns Completed.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ProxywebsearchLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Validates on its own, so direct callers may pass any integer; on failure nothing is written.
    /// </summary>
    public static CommandResult SetProxywebsearch(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PROXYWEBSEARCH: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.ProxywebsearchCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// The resolved value is always 0 or 1, so this path always finishes, repairing a bad stored
    /// value to 1 and setting lastRun.
    /// </summary>
    public static CommandResult RunProxywebsearch(CommandContext ctx)
        => RunProxywebsearch(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunProxywebsearch(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PROXYWEBSEARCH: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.ProxywebsearchCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ProxywebsearchCount))
            settings.ProxywebsearchCount = DefaultCount;
    }

    /// <summary>
    /// Read-only fallback to the default; unlike EnsureDefaults, it never writes to the settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ProxywebsearchCount)
            ? settings.ProxywebsearchCount
            : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Words are tried before numbers, so "off" gives 0 without a numeric parse.
        if (TryParseSwitchName(trimmed, out count))
            return true;
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number outside 0–1 returns false, but count keeps that number, so callers must ignore
        // count when the result is false.
        return IsValidCount(count);
    }

    /// <summary>
    /// Matches ON and OFF regardless of case. On false, count is DefaultCount, which is 1 here, so
    /// a direct caller must check the result before using count; TryParseCount overwrites it with
    /// its numeric parse.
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
    /// Short label shown in FormatStatus; other values print as the bare number.
    /// </summary>
    public static string CountToLabel(int count)
        => count switch
        {
            0 => "off",
            1 => "on",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Used by FormatRecorded, so entering "1" prints "PROXYWEBSEARCH = 1 (on).".
    /// </summary>
    public static string FormatCount(int count)
        => count switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// The number and the label both come from ResolveCount, so they always match, and an invalid
    /// stored value appears as 1 (on) without being written back.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PROXYWEBSEARCH hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.ProxywebsearchLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PROXYWEBSEARCH = {FormatCount(ResolveCount(settings))}.";
}

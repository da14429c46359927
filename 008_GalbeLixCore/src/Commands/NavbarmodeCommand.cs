/*
 * Keeps NavbarmodeCount in settings within 0–1, with 1 as the default. Start prompts with the
 * resolved value. Enter or blank text only reports. Parsed text in range is stored, and Finish
 * marks LastRun, echoes the value and redraws. An out-of-range stored value is read as the default
 * by ResolveCount, and EnsureDefaults overwrites it with that default.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>NAVBARMODE — navigation bar mode 0–1.</summary>
public sealed class NavbarmodeCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "NAVBARMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"NAVBARMODE (chế độ thanh điều hướng {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // A non-integer or out-of-range value keeps the prompt open without touching settings.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"NAVBARMODE: chế độ thanh điều hướng phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.NavbarmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("NAVBARMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report current count — testable without UI prompt.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Complete after count already written to settings.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // The value is expected to be written already. EnsureDefaults only repairs an out-of-range
        // value before it is echoed.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.NavbarmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Set navigation bar mode — testable without dialog.</summary>
    public static CommandResult RunNavbarmode(CommandContext ctx) =>
        RunNavbarmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunNavbarmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"NAVBARMODE: chế độ thanh điều hướng phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.NavbarmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // This writes the default back into settings, whereas ResolveCount only reads and
        // substitutes it.
        if (!IsValidCount(settings.NavbarmodeCount))
            settings.NavbarmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.NavbarmodeCount))
            return DefaultCount;
        return settings.NavbarmodeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first and the current culture second, both as plain integers.
        // The range check follows, so "2" parses but is still refused.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Inclusive bounds: 0 and 1 are the only valid values.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"NAVBARMODE hiện tại: count={count}, lastRun={(settings.NavbarmodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"NAVBARMODE = {count}.";
    }
}

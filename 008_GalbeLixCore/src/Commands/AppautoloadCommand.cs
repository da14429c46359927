/*
 * Shows or sets AppautoloadCount, an integer limited to 0–1 that defaults to 1. The prompt path
 * and the static Run path both validate the value, store it, then call Finish, which repairs an
 * invalid value, sets the last-run flag, prints the recorded value and redraws. Enter or blank
 * input prints the status line and completes, with the same repair first.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AppautoloadCommand : CadCommandBase
{
    /// <summary>
    /// Any stored value outside MinCount–MaxCount is reported as, and repaired to, this 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "APPAUTOLOAD";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"APPAUTOLOAD (app autoload {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text is turned into an empty string, so it is handled the same way as Enter.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // A failed parse leaves settings untouched and returns Continue with the range message.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"APPAUTOLOAD: app autoload phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppautoloadCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("APPAUTOLOAD: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt <see cref="DraftingSettings.AppautoloadCount"/>, đánh dấu đã chạy.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // The repair matters only when Finish is reached with a bad stored value. The prompt and
        // Run paths have already validated theirs.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AppautoloadLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAppautoload(CommandContext ctx)
    {
        // Passes the resolved count through the checking overload, which always succeeds because
        // ResolveCount returns 0 or 1.
        return RunAppautoload(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunAppautoload(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"APPAUTOLOAD: app autoload phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppautoloadCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AppautoloadCount))
            settings.AppautoloadCount = DefaultCount;
    }

    /// <summary>
    /// This is read-only. A stored 4 resolves to 1 while the setting keeps 4 until EnsureDefaults
    /// runs.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.AppautoloadCount)
            ? settings.AppautoloadCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture is tried before the current culture. Whitespace and a leading sign are
        // allowed, so "-0" gives 0.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Out-of-range numbers like "9" parse, but they make this return false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Uses the resolved count, so the status line shows a valid value even before any repair.
        return $"APPAUTOLOAD hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AppautoloadLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"APPAUTOLOAD = {ResolveCount(settings)}.";
    }
}

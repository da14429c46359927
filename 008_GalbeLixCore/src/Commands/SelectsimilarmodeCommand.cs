/*
 * Stores an integer from 0 to 255 in DraftingSettings.SelectsimilarmodeCount and marks the setting
 * as run. Typed text goes through TryParseCount and then Finish; Enter or an empty line only
 * reports the current value. ResolveCount reads an out-of-range stored value as DefaultCount, and
 * EnsureDefaults writes DefaultCount back; Finish and ReportCurrent both call EnsureDefaults
 * before printing. RunSelectsimilarmode gives the same store-and-finish path without a prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SELECTSIMILARMODE — lưu tham số selectsimilarmode (0–255) trong cài đặt bản vẽ.
/// </summary>
public sealed class SelectsimilarmodeCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored value is outside 0–255, so a stored 300 is read as 130 and
    /// rewritten as 130.
    /// </summary>
    public const int DefaultCount = 130;
    public const int MinCount = 0;
    public const int MaxCount = 255;

    public override string Name => "SELECTSIMILARMODE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // The prompt shows the resolved value, so an invalid stored count appears here as 130 but
        // is not yet changed in settings.
        Prompt = $"SELECTSIMILARMODE (selectsimilarmode 0-255) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("SELECTSIMILARMODE: selectsimilarmode phải là số nguyên từ 0 đến 255.");
            // Invalid input keeps the command open for another try and leaves the stored value
            // unchanged.
            return CommandResult.Continue;
        }

        ctx.Settings.SelectsimilarmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SELECTSIMILARMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also repairs an invalid stored value, so even a plain Enter can write
        // DefaultCount into settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set on every successful store, whether the value came from typed text or from
        // RunSelectsimilarmode.
        ctx.Settings.SelectsimilarmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunSelectsimilarmode(CommandContext ctx)
        => RunSelectsimilarmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSelectsimilarmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SELECTSIMILARMODE: selectsimilarmode phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectsimilarmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SelectsimilarmodeCount))
            settings.SelectsimilarmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SelectsimilarmodeCount))
            return DefaultCount;
        return settings.SelectsimilarmodeCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // The invariant culture is tried first, then the current culture. NumberStyles.Integer
        // allows surrounding whitespace and a leading sign, so "-5" parses but then fails the
        // range check.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count))
        {
            if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.CurrentCulture, out count))
            {
                return false;
            }
        }

        // Out-of-range input returns false while count keeps the parsed number, for example 256.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both ends are inclusive, so 0 and 255 are valid.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 0 && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"SELECTSIMILARMODE hiện tại: count={count}, lastRun={(settings.SelectsimilarmodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"SELECTSIMILARMODE = {count}.";
    }
}

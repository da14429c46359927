/*
 * Keeps the DIMFIT count, an integer from 0 to 5, and a last-run flag in the drafting settings.
 * Typed input is parsed and range-checked, stored as the count, and then passed to Finish, which
 * sets last-run and redraws. Enter, or blank text, only reports the current state through
 * ReportCurrent. RunDimfit offers the same store-and-finish path for callers that skip the prompt.
 * Whenever a stored count is invalid, it is read as 3 or written back as 3.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMFIT — khít kích thước / dim_fit 0–5 (Z14). Ghi tham số count + last-run.
/// </summary>
public sealed class DimfitCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định khi chưa từng set (dim_fit = 3).</summary>
    public const int DefaultCount = 3;
    /// <summary>
    /// Inclusive bounds used by IsValidCount.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 5;

    public override string Name => "DIMFIT";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads; an invalid stored count shows as 3 in the prompt without
        // changing the settings.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"DIMFIT (khít kích thước 0-5) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty and handled like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // TryParseCount also checks the range, so "7" and "x" both get this same message.
        if (!TryParseCount(input, out var parsed))
        {
            ctx.Msg("DIMFIT: khít kích thước phải là số nguyên từ 0 đến 5.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimfitCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMFIT: đã hủy.");
        // The message is printed first, then the base cancellation behaviour runs.
        base.OnCancel(ctx);
    }

    /// <summary>Báo cáo tham số in hiện tại mà không ghi settings — shared edit-mode path.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // An invalid stored count is replaced with 3 here, but the last-run flag is left as it is.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Completion path — marks last-run true & re-renders.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Repairs the count before reporting, so an out-of-range value is printed and saved as 3.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DimfitLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Pure no-prompt run path — count = stored dim_fit, set last-run = true.
    /// </summary>
    public static CommandResult RunDimfit(CommandContext ctx)
        => RunDimfit(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Validates the caller's count and returns Continue without touching settings when it is out
    /// of range, for example -1 or 6.
    /// </summary>
    public static CommandResult RunDimfit(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMFIT: khít kích thước phải là số nguyên từ 0 đến 5.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimfitCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        // Writes the default only when the stored value falls outside 0..5; a valid value is left
        // as it is.
        if (!IsValidCount(settings.DimfitCount))
            settings.DimfitCount = DefaultCount;
    }

    /// <summary>
    /// Non-writing counterpart of EnsureDefaults: a stored 9 reads as 3 here while staying 9 in
    /// settings.
    /// </summary>
    public static int ResolveCount(GalbeLix.Core.Drafting.DraftingSettings settings)
        => IsValidCount(settings.DimfitCount) ? settings.DimfitCount : DefaultCount;

    /// <summary>
    /// Returns false for blank, non-integer or out-of-range text. " 4 " gives true with count 4.
    /// "9" parses but returns false with count still 9, so callers must use the return value and
    /// not the out value.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// The count shown is the resolved one, so it may differ from an invalid raw value in settings.
    /// </summary>
    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DIMFIT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DimfitLastRun ? "true" : "false")}";

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DIMFIT = {ResolveCount(settings)}.";
}

/*
 * Sets the DIMTXTDIRECTION value (0 or 1) in ctx.Settings.DimtxtdirectionCount. OnText, or the
 * static RunDimtxtdirection overloads, store a valid value and call Finish. Finish marks
 * DimtxtdirectionLastRun, reports and redraws. Enter or blank text only reports the current value.
 * Out-of-range stored values are read as 0 by ResolveCount and reset to 0 by EnsureDefaults.
 * Nothing is written to the document's dim styles, and no undo step is recorded.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CAD-style DIMTXTDIRECTION: Horizontal (0) or Vertical (1) text orientation.
/// </summary>
public sealed class DimtxtdirectionCommand : CadCommandBase
{
    /// <summary>
    /// The 0 default is also what invalid stored values fall back to.
    /// </summary>
    public const int DefaultCount = 0;
    /// <summary>
    /// MinCount and MaxCount bound every validity check through IsValidCount.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DIMTXTDIRECTION";

    public override void Start(CommandContext ctx)
    {
        int currentCount = ResolveCount(ctx.Settings);
        // The prompt default goes through ResolveCount, so a corrupt stored value shows as 0.
        Prompt = $"DIMTXTDIRECTION (hướng chữ kích thước 0-1) <{currentCount}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Blank text behaves like Enter: report and complete, without setting
            // DimtxtdirectionLastRun.
            return OnEnter(ctx);
        }

        // TryParseCount checks the range too, so "2" and "x" both get the same message here.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("DIMTXTDIRECTION: hướng chữ kích thước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtxtdirectionCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMTXTDIRECTION: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// EnsureDefaults may rewrite an invalid stored value to 0 even though this path only reports.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Callers store the count before calling, so EnsureDefaults only acts if an invalid value came
    /// in another way.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DimtxtdirectionLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Routes DIMTXTDIRECTION commands to the current stored value without creating a fake instance.
    /// </summary>
    public static CommandResult RunDimtxtdirection(CommandContext ctx)
    {
        // Re-applies the stored count, or 0 when it is invalid, and marks the run.
        return RunDimtxtdirection(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunDimtxtdirection(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMTXTDIRECTION: hướng chữ kích thước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtxtdirectionCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimtxtdirectionCount))
        {
            settings.DimtxtdirectionCount = DefaultCount;
        }
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        return IsValidCount(settings.DimtxtdirectionCount)
            ? settings.DimtxtdirectionCount
            : DefaultCount;
    }

    /// <summary>
    /// Trims itself and tries the invariant culture and then the current culture as integers. It
    /// returns true only within 0–1, e.g. "1" → true, "2" → false with count 2, "1.0" → false.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Shows the resolved count, not the raw stored value, together with the last-run flag.
    /// </summary>
    public static string FormatStatus(Drafting.DraftingSettings settings)
        => $"DIMTXTDIRECTION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DimtxtdirectionLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => $"DIMTXTDIRECTION = {ResolveCount(settings)}.";
}

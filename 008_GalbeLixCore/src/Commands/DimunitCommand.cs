/*
 * Shows and changes DIMUNIT, an integer 1–8 kept in ctx.Settings.DimunitCount alongside a
 * DimunitLastRun flag. Start prompts with the resolved current value. Enter or blank text only
 * reports status, while a valid typed value is stored and routed through Finish. Finish repairs an
 * out-of-range stored count, sets the last-run flag, reports and redraws. RunDimunit offers the
 * same store-and-finish path to callers outside the prompt, and its one-argument form stores the
 * resolved current value again.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>DIMUNIT — định dạng đơn vị kích thước 1-8. State-only.</summary>
public sealed class DimunitCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used wherever the stored count lies outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 2;
    public const int MinCount = 1;
    public const int MaxCount = 8;

    public override string Name => "DIMUNIT";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"DIMUNIT (định dạng đơn vị kích thước 1-8) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Blank input behaves like Enter: the current value is reported and the command completes
        // unchanged.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // TryParseCount also applies the 1–8 range, so "9" and "abc" get the same message and the
        // prompt stays open.
        if (!TryParseCount(trimmed, out int countValue))
        {
            ctx.Msg("DIMUNIT: định dạng đơn vị kích thước phải là số nguyên từ 1 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimunitCount = countValue;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMUNIT: đã hủy.");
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
        // DimunitLastRun is set only on this store path; ReportCurrent never sets it.
        ctx.Settings.DimunitLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunDimunit(CommandContext ctx) => RunDimunit(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDimunit(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMUNIT: định dạng đơn vị kích thước phải là số nguyên từ 1 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimunitCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolveCount, this writes the fallback back into settings, e.g. a stored 0
        // becomes 2.
        if (!IsValidCount(settings.DimunitCount))
            settings.DimunitCount = DefaultCount;
    }

    /// <summary>
    /// Read-only: a stored 9 is shown as 2 but stays 9 in settings until EnsureDefaults runs.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.DimunitCount) ? settings.DimunitCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture, both with
        // NumberStyles.Integer. The parsed number is then range-checked, so "0" parses but the
        // method returns false.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DIMUNIT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DimunitLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DIMUNIT = {ResolveCount(settings)}.";
}

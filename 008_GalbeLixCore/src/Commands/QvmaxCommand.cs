/*
 * Reads and stores QvmaxCount on the shared DraftingSettings, an integer limited to 0–1 with
 * default 0. Start puts the current value in the prompt. Enter only reports it, while valid typed
 * text is stored and then Finish sets QvmaxLastRun, prints the value and redraws. ResolveCount
 * reads an out-of-range stored value as the default without writing it, whereas EnsureDefaults
 * writes the default back. The static RunQvmax overloads take the same store-then-Finish path
 * without prompting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// QVMAX — Quick View zoom (v3.6.11). Count 0–1.
/// </summary>
public sealed class QvmaxCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "QVMAX";

    public override void Start(CommandContext ctx)
    {
        var hien = ResolveCount(ctx.Settings);
        Prompt = $"QVMAX (phóng to Quick View 0-1) <{hien}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank input behaves like Enter: it reports and completes without setting QvmaxLastRun.
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // Invalid input returns Continue, so the prompt stays open for another try.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("QVMAX: phóng to Quick View phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.QvmaxCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("QVMAX: đã hủy.");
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
        ctx.Settings.QvmaxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current resolved value, so it marks the run and redraws without changing the
    /// count.
    /// </summary>
    public static CommandResult RunQvmax(CommandContext ctx)
        => RunQvmax(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunQvmax(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("QVMAX: phóng to Quick View phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.QvmaxCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.QvmaxCount))
            settings.QvmaxCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.QvmaxCount))
            return DefaultCount;
        return settings.QvmaxCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A parse that succeeds but falls outside the range returns false with count still holding
        // the parsed number, e.g. input 2 gives false and 2.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"QVMAX hiện tại: count={ResolveCount(settings)}, lastRun={(settings.QvmaxLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"QVMAX = {ResolveCount(settings)}.";
}

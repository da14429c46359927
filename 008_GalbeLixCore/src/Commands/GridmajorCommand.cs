/*
 * Holds the GRIDMAJOR frequency in the shared drafting settings, where any integer of 1 or more is
 * valid and there is no upper limit. TryParseCount parses and checks the input, OnText stores it,
 * and Finish repairs invalid values to DefaultCount, marks GridmajorLastRun, echoes and redraws.
 * Blank input or Enter reports the current value through ReportCurrent and completes without
 * marking a run.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Đặt <c>GRIDMAJOR</c> (tần suất dòng/cột lưới đậm).</summary>
public sealed class GridmajorCommand : CadCommandBase
{
    public const int DefaultCount = 5;

    public override string Name => "GRIDMAJOR";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount does not write, so the prompt default shows 5 for a stored 0 while settings
        // still hold 0 until a report or finish runs EnsureDefaults.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"GRIDMAJOR major grid frequency <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return OnEnter(ctx);
        }

        // TryParseCount already rejects values below 1, so the stored count needs no second check
        // here.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GRIDMAJOR: tần suất lưới chính phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GridmajorCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIDMAJOR: đã hủy.");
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
        ctx.Settings.GridmajorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Without an explicit count, the resolved current value is applied again; this writes
    /// DefaultCount over an invalid stored value and sets the last-run flag.
    /// </summary>
    public static CommandResult RunGridmajor(CommandContext ctx) =>
        RunGridmajor(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunGridmajor(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GRIDMAJOR: tần suất lưới chính phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GridmajorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GridmajorCount))
        {
            settings.GridmajorCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.GridmajorCount)
            ? settings.GridmajorCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// There is only a lower bound: 0 and negatives fail, while int.MaxValue passes.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 1;

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"GRIDMAJOR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GridmajorLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"GRIDMAJOR = {ResolveCount(settings)} (GRID dùng).";
    }
}

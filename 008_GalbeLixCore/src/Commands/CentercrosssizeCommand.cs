/*
 * Reads and stores the integer CentercrosssizeCount setting, limited to 0 through 100, with 10
 * used whenever the stored value is out of range. Start shows the resolved value in its prompt.
 * Enter or blank text only reports the value, while valid typed text is stored and handed to
 * Finish, which sets CentercrosssizeLastRun, echoes the value and redraws. Rejected text returns
 * Continue, so the user can retry at the same prompt. RunCentercrosssize does the same
 * store-and-finish work for callers outside the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Giống AutoCAD CENTERCROSSSIZE / CENTERCROSSSIZE — kích thước chữ thập tâm.</summary>
public sealed class CentercrosssizeCommand : CadCommandBase
{
    public const int DefaultCount = 10;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "CENTERCROSSSIZE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CENTERCROSSSIZE (center cross size 0-100) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null argument becomes an empty string, which routes to the report path.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("CENTERCROSSSIZE: center cross size phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CentercrosssizeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTERCROSSSIZE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Only an out-of-range count is overwritten, with 10; a valid count is left as it is.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CentercrosssizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCentercrosssize(CommandContext ctx)
    {
        // Re-applies the resolved value; an out-of-range stored count becomes 10 this way and is
        // marked as last run.
        return RunCentercrosssize(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunCentercrosssize(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CENTERCROSSSIZE: center cross size phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CentercrosssizeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CentercrosssizeCount))
            settings.CentercrosssizeCount = DefaultCount;
    }

    /// <summary>
    /// Pure read: a stored -5 reports as 10 without being changed in the settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CentercrosssizeCount))
            return DefaultCount;

        return settings.CentercrosssizeCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // Both cultures are tried before giving up. Example: "7" yields true with count 7, while
        // "-3" parses but fails the 0 to 100 check, so the result is false even though count holds
        // -3.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTERCROSSSIZE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CentercrosssizeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTERCROSSSIZE = {ResolveCount(settings)}.";
}

/*
 * Keeps the integer setting CalcinputCount in DraftingSettings, limited to the range 0 to 1. The
 * interactive path goes Start, then OnText to parse, then Finish, which sets CalcinputLastRun,
 * sends a message and redraws. The static helpers let other code set or report the value without
 * prompting. An out-of-range stored value reads as DefaultCount, and EnsureDefaults writes that
 * default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class CalcinputCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CALCINPUT";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount shows an invalid stored value as 1 without changing the settings.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CALCINPUT (nhập tính toán 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // ENTER alone reports current state without prompting.
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Bad or out-of-range input keeps the command prompting, and the setting stays as it was.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("CALCINPUT: nhập tính toán phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CalcinputCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CALCINPUT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Unlike Start, this writes the default back into settings when the stored count is
        // invalid.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CalcinputLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCalcinput(CommandContext ctx)
    {
        // ResolveCount always returns a valid count, so this overload always records and
        // completes.
        return RunCalcinput(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunCalcinput(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CALCINPUT: nhập tính toán phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CalcinputCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CalcinputCount))
            settings.CalcinputCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CalcinputCount))
            return DefaultCount;
        return settings.CalcinputCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture. Input "2" parses but fails
        // the range check, and count is still left at 2 when false is returned.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Shows the resolved count rather than the raw stored one.
        return $"CALCINPUT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CalcinputLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"CALCINPUT = {ResolveCount(settings)}.";
    }
}

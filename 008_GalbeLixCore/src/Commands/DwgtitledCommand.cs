/*
 * Reads and sets one integer setting limited to 0 or 1, along with a flag recording that the
 * command has stored a value. Start shows the stored value, showing anything out of range as the
 * default. Enter only reports. Text is trimmed and parsed; a value in range is stored and
 * confirmed through Finish, which also repairs the stored value, sets the flag and redraws. The
 * static Run overloads follow the same store-then-Finish path without a prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh DWGTITLED — trạng thái bản vẽ chưa đặt tên (0 = chưa tên, 1 = đã tên). Lưu <see cref="DraftingSettings.DwgtitledCount"/>.
/// </summary>
public sealed class DwgtitledCommand : CadCommandBase
{
    public override string Name => "DWGTITLED";

    /// <summary>Giá trị mặc định.</summary>
    public const int DefaultCount = 0;

    /// <summary>Cận dưới hợp lệ.</summary>
    public const int MinCount = 0;

    /// <summary>Cận trên hợp lệ.</summary>
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads: an out-of-range stored value, for example 5, is shown as 0 but
        // stays stored until EnsureDefaults runs.
        var suggested = ResolveCount(ctx.Settings);
        Prompt = $"DWGTITLED (bản vẽ chưa đặt tên 0=chưa tên 1=đã tên) <{suggested}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Empty or whitespace text is handled like Enter: the value is reported and the command
        // completes without a change.
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // Invalid text returns Continue, so the prompt stays open for another try.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("DWGTITLED: trạng thái bản vẽ chưa đặt tên phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwgtitledCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DWGTITLED: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Reporting also resets an out-of-range stored value to the default before printing, so the
    /// printed and stored values match afterwards.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Callers store a valid value before calling this. The LastRun flag is set even when the value
    /// is the same as before.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DwgtitledLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, which repairs an invalid stored value and sets LastRun
    /// without the user entering anything.
    /// </summary>
    public static CommandResult RunDwgtitled(CommandContext ctx)
        => RunDwgtitled(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDwgtitled(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DWGTITLED: trạng thái bản vẽ chưa đặt tên phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwgtitledCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DwgtitledCount))
            settings.DwgtitledCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DwgtitledCount))
            return DefaultCount;
        return settings.DwgtitledCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Integer style accepts surrounding whitespace and a leading sign, so "+1" gives 1. The
        // invariant culture is tried first, then the current culture.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        // A number such as 2 parses but fails here, so OnText rejects it with the same message as
        // non-numeric text.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var v = ResolveCount(settings);
        var run = settings.DwgtitledLastRun ? "true" : "false";
        return $"DWGTITLED hiện tại: count={v}, lastRun={run}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"DWGTITLED = {ResolveCount(settings)}.";
}

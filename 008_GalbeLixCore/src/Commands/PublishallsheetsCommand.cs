/*
 * Stores a 0-or-1 switch in DraftingSettings.PublishallsheetsCount through a single prompt. Start
 * shows the resolved value as the default and prints the status. Typed text must parse as an
 * integer from MinCount to MaxCount. It is then written, and Finish marks PublishallsheetsLastRun,
 * prints the recorded value and requests a redraw. Enter or blank input only reports, after an
 * out-of-range stored value has been replaced with DefaultCount.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PUBLISHALLSHEETS — toggle publish all sheets (1.4.265).
/// Nhớ tùy chọn in/xuất bản tất cả sheet cho lần sau. Phi bản vẽ (không đổi
/// dirty flag).
/// </summary>
public sealed class PublishallsheetsCommand : CadCommandBase
{
    /// <summary>
    /// This is the fallback for stored values outside 0 to 1. ResolveCount only reads it, while
    /// EnsureDefaults writes it back.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PUBLISHALLSHEETS";

    public override void Start(CommandContext ctx)
    {
        var n = ResolveCount(ctx.Settings);
        Prompt = $"PUBLISHALLSHEETS (xuất bản tất cả sheet 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }
        // A rejected entry returns Continue, which keeps the prompt open for another try with
        // settings untouched.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("PUBLISHALLSHEETS: xuất bản tất cả sheet phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.PublishallsheetsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PUBLISHALLSHEETS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs before the message, so the echoed value is the one actually left in
    /// settings.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PublishallsheetsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, which is always valid, so this overload always records and
    /// sets LastRun; a stored 5 would be recorded as 1.
    /// </summary>
    public static CommandResult RunPublishallsheets(CommandContext ctx)
        => RunPublishallsheets(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPublishallsheets(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PUBLISHALLSHEETS: xuất bản tất cả sheet phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.PublishallsheetsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PublishallsheetsCount))
        {
            settings.PublishallsheetsCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PublishallsheetsCount))
        {
            return DefaultCount;
        }
        return settings.PublishallsheetsCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        var t = input.Trim();
        // Tries invariant culture, then current culture. NumberStyles.Integer allows a sign, so
        // "+1" gives 1, while "1.0" or "yes" fail. "2" parses but is rejected by IsValidCount,
        // leaving count at 2 on a false return.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"PUBLISHALLSHEETS hiện tại: count={ResolveCount(settings)}, lastRun=" + (settings.PublishallsheetsLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => $"PUBLISHALLSHEETS = {ResolveCount(settings)}.";
}

/*
 * Keeps the collate-publishing switch as 0 or 1 in DraftingSettings.PublishcollateCount. Start
 * prompts with the resolved value as the default and prints the status. A typed integer from
 * MinCount to MaxCount is stored, and Finish sets PublishcollateLastRun, echoes the value and asks
 * for a redraw. A bad entry returns Continue for a retry. Enter only reports, after any
 * out-of-range stored value has been replaced with DefaultCount.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PUBLISHCOLLATE — toggle collate publishing (1.4.264).
/// Nhớ tùy chọn xếp bộ xuất bản cho lần sau. Phi bản vẽ (không đổi dirty flag).
/// </summary>
public sealed class PublishcollateCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PUBLISHCOLLATE";

    public override void Start(CommandContext ctx)
    {
        var n = ResolveCount(ctx.Settings);
        Prompt = $"PUBLISHCOLLATE (xếp bộ xuất bản 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, so null and whitespace-only text take the report path instead of the
        // parse.
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("PUBLISHCOLLATE: xếp bộ xuất bản phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.PublishcollateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PUBLISHCOLLATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs before FormatRecorded, so the message shows the value actually left in
    /// settings.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PublishcollateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunPublishcollate(CommandContext ctx)
        => RunPublishcollate(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// For callers outside the prompt, -1 or 2 is refused with Continue and settings stay
    /// unchanged, while 0 or 1 is stored and recorded.
    /// </summary>
    public static CommandResult RunPublishcollate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PUBLISHCOLLATE: xếp bộ xuất bản phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.PublishcollateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PublishcollateCount))
        {
            settings.PublishcollateCount = DefaultCount;
        }
    }

    /// <summary>
    /// Returns DefaultCount for a bad stored value without changing settings, so the prompt and
    /// status never show it.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PublishcollateCount))
        {
            return DefaultCount;
        }
        return settings.PublishcollateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        var t = input.Trim();
        // Tries invariant culture, then current culture. Either success must still pass
        // IsValidCount, so "3" returns false with count set to 3.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"PUBLISHCOLLATE hiện tại: count={ResolveCount(settings)}, lastRun=" + (settings.PublishcollateLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => $"PUBLISHCOLLATE = {ResolveCount(settings)}.";
}

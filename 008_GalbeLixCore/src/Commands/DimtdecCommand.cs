/*
 * Maintains the tolerance decimal count (0–8) in DraftingSettings.DimtdecCount. The interactive
 * path is Start, followed by either Enter, which reports the current state, or a typed count,
 * which is stored and passed to Finish. RunDimtdec offers the same store-and-finish path to
 * callers that have no prompt. Finish repairs an out-of-range stored count, sets DimtdecLastRun,
 * reports and redraws.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTDEC: số chữ số thập phân dung sai (<c>DIMTDEC</c>). 0–8.
/// Lưu <see cref="DraftingSettings.DimtdecCount"/>.
/// </summary>
public sealed class DimtdecCommand : CadCommandBase
{
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 8;

    public override string Name => "DIMTDEC";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount reads without writing. An invalid stored value therefore shows as the
        // default in the prompt but stays stored until EnsureDefaults runs.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"DIMTDEC (số chữ số thập phân dung sai 0-8) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        // TryParseCount already rejects out-of-range numbers, so 9 and "abc" both get this one
        // message.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("DIMTDEC: số chữ số thập phân dung sai phải là số nguyên từ 0 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtdecCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMTDEC: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults writes the default back. For example, a stored 12 becomes 2 here, whereas
        // ResolveCount alone would only report 2.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Records that a value was set. FormatStatus prints this flag as lastRun.
        ctx.Settings.DimtdecLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunDimtdec(CommandContext ctx) => RunDimtdec(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDimtdec(int count, CommandContext ctx)
    {
        // Out-of-range counts return Continue instead of Completed and leave the settings
        // untouched.
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMTDEC: số chữ số thập phân dung sai phải là số nguyên từ 0 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtdecCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimtdecCount))
            settings.DimtdecCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.DimtdecCount) ? settings.DimtdecCount : DefaultCount;
    }

    /// <summary>Parse số chữ số thập phân dung sai.</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Tries invariant culture, then current culture. Only a parsed value inside 0–8 yields
        // true.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"DIMTDEC hiện tại: count={count}, lastRun={(settings.DimtdecLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"DIMTDEC = {count}.";
    }
}

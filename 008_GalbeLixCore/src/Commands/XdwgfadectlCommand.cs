/*
 * Holds XdwgfadectlCount, an integer from -90 to 90 with default 50, and the XdwgfadectlLastRun
 * flag. OnText and the static RunXdwgfadectl overloads validate and store a count, then Finish
 * sets the flag, reports and redraws; Enter or blank text only reports, through ReportCurrent.
 * ResolveCount falls back to 50 for an invalid stored value without writing it, and EnsureDefaults
 * writes 50 back. MucMoHienThi turns the signed count into a non-negative value for display, so
 * -30 gives 0 and 40 gives 40.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class XdwgfadectlCommand : CadCommandBase
{
    public override string Name => "XDWGFADECTL";

    /// <summary>
    /// Negative counts are in range, so -90 and 90 both pass while 91 falls back to 50.
    /// </summary>
    public const int DefaultCount = 50;
    public const int MinCount = -90;
    public const int MaxCount = 90;

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"XDWGFADECTL ({MinCount}–{MaxCount}, % làm mờ xref; số âm = tắt làm mờ) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Blank input goes through ReportCurrent, which may rewrite an invalid stored value to 50
        // before printing.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"XDWGFADECTL: nhập số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.XdwgfadectlCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("XDWGFADECTL: đã hủy.");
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
        ctx.Settings.XdwgfadectlLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunXdwgfadectl(CommandContext ctx) =>
        RunXdwgfadectl(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunXdwgfadectl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"XDWGFADECTL: nhập số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.XdwgfadectlCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.XdwgfadectlCount))
            settings.XdwgfadectlCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.XdwgfadectlCount) ? settings.XdwgfadectlCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture first, current culture second; NumberStyles.Integer accepts a leading
        // minus sign, so -30 parses and passes.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Hiển thị như &quot;xref làm mờ&quot;: âm = tắt làm mờ (tương đương 0).</summary>
    public static int MucMoHienThi(DraftingSettings settings) => Math.Max(0, ResolveCount(settings));

    /// <summary>
    /// Negative values are matched first: -30 prints as -30 (fading off), 0 and 90 get labels, and
    /// 45 prints as 45%.
    /// </summary>
    public static string FormatCount(int count) =>
        count switch
        {
            < 0 => $"{count.ToString(CultureInfo.InvariantCulture)} (fading off)",
            0 => "0 (no fade)",
            90 => "90 (maximum fade)",
            _ => $"{count.ToString(CultureInfo.InvariantCulture)}%",
        };

    /// <summary>
    /// Shows the resolved count both raw and formatted, e.g. count=45 (45%).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"XDWGFADECTL hiện tại: count={ResolveCount(settings)} ({FormatCount(ResolveCount(settings))}), lastRun={(settings.XdwgfadectlLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"XDWGFADECTL = {FormatCount(ResolveCount(settings))}.";
}

/*
 * Records and reports a 0/1 switch in DraftingSettings.TextevalCount; nothing here evaluates text.
 * Reads use ResolveCount, which maps values outside 0..1 to DefaultCount without storing them.
 * EnsureDefaults, called by ReportCurrent and Finish, writes the default back. A valid typed value
 * is stored, then Finish sets TextevalLastRun, prints the new value and redraws. Enter only
 * reports.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TEXTEVAL</c>: bật/tắt đánh giá biểu thức trong văn bản.
/// Chỉ lưu cờ vào <see cref="DraftingSettings"/>, không đụng MTEXT rendering;
/// không eval thực.
/// </summary>
public sealed class TextevalCommand : CadCommandBase
{
    /// <summary>
    /// Off by default. An invalid stored value also resolves to 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TEXTEVAL";

    public override void Start(CommandContext ctx)
    {
        var settings = ctx.Settings;
        var current = ResolveCount(settings);
        // The bracketed value is the resolved one that Enter would keep.
        Prompt = $"TEXTEVAL (đánh giá biểu thức văn bản 0-1) <{current}>:";
        ctx.Msg(FormatStatus(settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            // Empty input after trimming reports and completes without changing the setting.
            return OnEnter(ctx);
        }

        if (!TryParseCount(t, out var parsed))
        {
            ctx.Msg("TEXTEVAL: đánh giá biểu thức văn bản phải là số nguyên từ 0 đến 1.");
            // Continue keeps the prompt open, so "3" can be followed by a valid entry.
            return CommandResult.Continue;
        }

        // This value is already range-checked, so the EnsureDefaults call in Finish does not
        // change it.
        ctx.Settings.TextevalCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTEVAL: đã hủy.");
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
        // Set only here, so ReportCurrent leaves the previous LastRun value.
        ctx.Settings.TextevalLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Without an argument, the resolved value is stored again: a stored 5 becomes 0, and LastRun
    /// is set.
    /// </summary>
    public static CommandResult RunTexteval(CommandContext ctx)
        => RunTexteval(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTexteval(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TEXTEVAL: đánh giá biểu thức văn bản phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Reached only after IsValidCount passes.
        ctx.Settings.TextevalCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TextevalCount))
        {
            // Repairs the stored field in place, unlike ResolveCount.
            settings.TextevalCount = DefaultCount;
        }
    }

    /// <summary>
    /// Never writes to settings; it substitutes the default for the caller only.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.TextevalCount)
            ? settings.TextevalCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // int.TryParse writes 0 to count when it fails, so this starting value survives only for
        // blank input.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // Tries the invariant culture first and the current culture second. Whitespace and a
        // leading sign are accepted.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A parsed value out of range returns false with that value still in count, so "4" gives
        // count 4.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        // Formats the booleans as lowercase text instead of using bool.ToString.
        return $"TEXTEVAL hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.TextevalLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        // Reports the resolved value, so it shows 0 or 1 even if the stored field has not been
        // repaired.
        return $"TEXTEVAL = {ResolveCount(settings)}.";
    }
}

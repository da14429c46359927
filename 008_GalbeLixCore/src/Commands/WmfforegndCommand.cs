/*
 * Reads and records WmfforegndCount, an integer of 0 or 1 whose default is 0, together with a
 * WmfforegndLastRun flag set each time a value is recorded. OnText and OnEnter handle typed input,
 * and the static RunWmfforegnd overloads set the value from other code. Validation is shared
 * through TryParseCount and IsValidCount. EnsureDefaults writes the default over an out-of-range
 * stored value, while ResolveCount substitutes it only in the returned result.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>WMFFOREGND (Plan 98) — WMF foreground export count. AutoCAD default: 0.</summary>
public sealed class WmfforegndCommand : CadCommandBase
{
    /// <summary>
    /// Unlike the background count, the fallback here is 0.
    /// </summary>
    public const int DefaultCount = 0;

    public const int MinCount = 0;

    public const int MaxCount = 1;

    public override string Name => "WMFFOREGND";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value; an out-of-range stored value is not corrected at
        // this point.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"WMFFOREGND (tiền cảnh WMF 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter leaves the count as is, repairs it if invalid, and reports it without setting LastRun.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        // Blank text is handled exactly like Enter.
        if (t.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("WMFFOREGND: tiền cảnh WMF phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.WmfforegndCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WMFFOREGND: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // An out-of-range stored value is replaced with 0 before it is reported.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Only recording a value sets LastRun; reporting never does.
        ctx.Settings.WmfforegndLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value. Example: a stored 7 becomes 0 and LastRun becomes true.
    /// </summary>
    public static CommandResult RunWmfforegnd(CommandContext ctx) =>
        RunWmfforegnd(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunWmfforegnd(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WMFFOREGND: tiền cảnh WMF phải là số nguyên từ 0 đến 1.");
            // Continue, not Completed, is returned for an invalid count; nothing is written.
            return CommandResult.Continue;
        }

        ctx.Settings.WmfforegndCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WmfforegndCount))
            settings.WmfforegndCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.WmfforegndCount) ? settings.WmfforegndCount : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // Input is tried with the invariant culture first, then with the current culture.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Returns false for a parsed but out-of-range number while count still holds it. Example:
        // "-1" gives count -1 and false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"WMFFOREGND hiện tại: count={count}, lastRun={(settings.WmfforegndLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"WMFFOREGND = {count}.";
    }
}

/*
 * Reads and records WmfbkgndCount, an integer limited to 0 or 1 with a default of 1, plus a
 * WmfbkgndLastRun flag that is set whenever a value is recorded. Typed input goes through OnText
 * and OnEnter, while the static RunWmfbkgnd overloads let other code set the value directly. Both
 * paths share TryParseCount and IsValidCount for validation. EnsureDefaults repairs an
 * out-of-range stored value and ResolveCount only reads past one.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>WMFBKGND (Plan 98) — WMF background export count. AutoCAD default: 1.</summary>
public sealed class WmfbkgndCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored count falls outside MinCount–MaxCount.
    /// </summary>
    public const int DefaultCount = 1;

    public const int MinCount = 0;

    public const int MaxCount = 1;

    public override string Name => "WMFBKGND";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount does not write, so an invalid stored value shows as 1 here but stays stored
        // until Enter or Finish repairs it.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"WMFBKGND (nền xuất WMF 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter keeps the value and only reports it; LastRun is not touched.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        // Rejected input leaves the command open for another try.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("WMFBKGND: nền xuất WMF phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.WmfbkgndCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WMFBKGND: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes the default back first, so the report and the stored value agree.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on this path, after a value has been recorded.
        ctx.Settings.WmfbkgndLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-records the current value. Example: a stored 5 resolves to 1, is written as 1, and
    /// LastRun becomes true.
    /// </summary>
    public static CommandResult RunWmfbkgnd(CommandContext ctx) =>
        RunWmfbkgnd(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunWmfbkgnd(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WMFBKGND: nền xuất WMF phải là số nguyên từ 0 đến 1.");
            // An invalid count returns Continue rather than Completed and leaves the setting
            // unchanged.
            return CommandResult.Continue;
        }

        ctx.Settings.WmfbkgndCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WmfbkgndCount))
            settings.WmfbkgndCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.WmfbkgndCount) ? settings.WmfbkgndCount : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // The invariant culture is tried first and then the current culture.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // count keeps the parsed number even when the range check fails. Example: "2" sets count
        // to 2 and returns false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"WMFBKGND hiện tại: count={count}, lastRun={(settings.WmfbkgndLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"WMFBKGND = {count}.";
    }
}

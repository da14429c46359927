/*
 * Shows and changes DISPLAYSTARTTAB, a 0-or-1 value kept in ctx.Settings.DisplaystarttabCount,
 * with DisplaystarttabLastRun marking that a value was recorded. Enter or blank text only reports
 * the current value. Valid typed text, or a call to RunDisplaystarttab, stores the value and goes
 * through Finish. Finish repairs an invalid stored value, sets the last-run flag, reports and
 * redraws. The prompt default comes from ResolveCount, so a stored value outside 0–1 is shown as
 * 1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>DISPLAYSTARTTAB — bật tắt hiển thị tab bắt đầu. 0 hoặc 1.</summary>
public sealed class DisplaystarttabCommand : CadCommandBase
{
    /// <summary>
    /// Serves both as the prompt fallback and as the value EnsureDefaults writes back.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DISPLAYSTARTTAB";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"DISPLAYSTARTTAB (displaystarttab 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int countValue))
        {
            ctx.Msg("DISPLAYSTARTTAB: displaystarttab phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // countValue is already range-checked by TryParseCount, so only 0 or 1 reaches the setting
        // from here.
        ctx.Settings.DisplaystarttabCount = countValue;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DISPLAYSTARTTAB: đã hủy.");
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
        // The last-run flag is raised only when a value is stored, never by ReportCurrent.
        ctx.Settings.DisplaystarttabLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With no value given, the resolved current value is stored again, e.g. a stored 5 becomes 1,
    /// and the last-run flag is set.
    /// </summary>
    public static CommandResult RunDisplaystarttab(CommandContext ctx) => RunDisplaystarttab(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDisplaystarttab(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DISPLAYSTARTTAB: displaystarttab phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DisplaystarttabCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes 1 back over an out-of-range stored value, whereas ResolveCount only reads.
        if (!IsValidCount(settings.DisplaystarttabCount))
            settings.DisplaystarttabCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.DisplaystarttabCount) ? settings.DisplaystarttabCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture is tried before the current culture. On a range failure, count keeps
        // the parsed number, e.g. "2" returns false with count 2.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DISPLAYSTARTTAB hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DisplaystarttabLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DISPLAYSTARTTAB = {ResolveCount(settings)}.";
}

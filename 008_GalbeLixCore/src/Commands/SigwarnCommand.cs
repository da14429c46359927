/*
 * Keeps an integer warning count in the drafting settings, limited to MinCount..MaxCount with
 * DefaultCount as the fallback. Typed text is parsed and range-checked by TryParseCount, stored,
 * and passed to Finish, which sets the last-run flag, prints the value and redraws. An empty Enter
 * only reports. ResolveCount substitutes DefaultCount for any stored value outside the range, and
 * EnsureDefaults writes that fallback back. Changing the bounds changes parsing, validation and
 * the substitution together.
 */
namespace GalbeLix.Core.Commands;

using GalbeLix.Core.Drafting;
using System.Globalization;

/// <summary>System SIGWARN: signature warning count (0–1).</summary>
public sealed class SigwarnCommand : CadCommandBase
{
    /// <summary>
    /// Returned for out-of-range stored values. With MaxCount 1 this is also the upper bound, so a
    /// stored 5 reads as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;
    public override string Name => "SIGWARN";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"SIGWARN (cảnh báo chữ ký 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        // Range failures such as "2" also land here, because TryParseCount returns false for them.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("SIGWARN: cảnh báo chữ ký phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SigwarnCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SIGWARN: đã hủy.");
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
        ctx.Settings.SigwarnLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunSigwarn(CommandContext ctx)
    {
        // Re-applies the resolved count, so an invalid stored value becomes DefaultCount and
        // Finish runs.
        return RunSigwarn(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunSigwarn(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SIGWARN: cảnh báo chữ ký phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SigwarnCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SigwarnCount))
            settings.SigwarnCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SigwarnCount))
            return DefaultCount;

        return settings.SigwarnCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // Presetting the out value gives blank input a defined result.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // The integer style accepts a leading sign and surrounding spaces but no decimal point.
        // For example, "+1" gives 1, while "1.0" fails in both cultures.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        // Both bounds are inclusive, so 0 and 1 pass while -1 and 2 do not.
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"SIGWARN hiện tại: count={count}, lastRun={(settings.SigwarnLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SIGWARN = {ResolveCount(settings)}.";
}

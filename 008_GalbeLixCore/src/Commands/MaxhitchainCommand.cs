/*
 * Runs an interactive command for ctx.Settings.MaxhitchainCount, valid from 1 up to int.MaxValue,
 * default 10000. Typed text is parsed and range-checked; a valid value is stored and Finish sets
 * the last-run flag, sends the recorded value and redraws. Enter or blank text only reports.
 * ResolveCount swaps in the default for a stored value below 1 without writing it. EnsureDefaults
 * writes it back and runs first in both Finish and ReportCurrent.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Drafting — MAXHITCHAIN (chuỗi giao cắt hatch tối đa).
/// min=1, max=2147483647, default=10000. Lưu theo phiên.
/// </summary>
public sealed class MaxhitchainCommand : CadCommandBase
{
    public const int DefaultCount = 10000;
    public const int MinCount = 1;
    /// <summary>
    /// This equals int.MaxValue, so the upper check in IsValidCount never rejects an int. Input
    /// such as "2147483648" is refused earlier, because int.TryParse overflows.
    /// </summary>
    public const int MaxCount = 2147483647;

    public override string Name => "MAXHITCHAIN";

    public override void Start(CommandContext ctx)
    {
        // A stored 0 is shown as <10000> but is not changed here.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"MAXHITCHAIN (chuỗi giao cắt hatch tối đa 1–2147483647) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // "0" and negative numbers parse but fail the range check, so the method returns Continue
        // without storing anything.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("MAXHITCHAIN: chuỗi giao cắt hatch tối đa phải là số nguyên từ 1 đến 2147483647.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxhitchainCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MAXHITCHAIN: đã hủy.");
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
        // Only Finish sets this flag; ReportCurrent does not.
        ctx.Settings.MaxhitchainLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With a stored 0, ResolveCount gives 10000, which is valid and is written back before Finish.
    /// </summary>
    public static CommandResult RunMaxhitchain(CommandContext ctx)
        => RunMaxhitchain(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMaxhitchain(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MAXHITCHAIN: chuỗi giao cắt hatch tối đa phải là số nguyên từ 1 đến 2147483647.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxhitchainCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxhitchainCount))
        {
            settings.MaxhitchainCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxhitchainCount))
        {
            return DefaultCount;
        }

        return settings.MaxhitchainCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // The invariant culture is tried first, then the current culture. Both use
        // NumberStyles.Integer, which allows a sign and surrounding white space but no group
        // separators.
        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"MAXHITCHAIN hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MaxhitchainLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MAXHITCHAIN = {ResolveCount(settings)}.";
}

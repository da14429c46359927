/*
 * Keeps the number of fade levels in DraftingSettings as an integer of at least 1, defaulting to
 * 50. Typed text passes through TryParseCount. Both the text path and the RunLinefadinglevel
 * overloads store only a valid count and then end in Finish, which repairs the stored value, sets
 * the last-run flag, reports and redraws. ResolveCount reads without writing and substitutes 50
 * for any count below 1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LINEFADINGLEVEL — số mức fade khi làm mờ nét.
/// <para>
/// <see cref="DraftingSettings.LinefadinglevelCount"/> là số nguyên ≥ 1 (mặc định 50). <see cref="DraftingSettings.LinefadinglevelLastRun"/>
/// là dấu "true" / "false". Lệnh chỉ ghi trạng thái.
/// </para>
/// </summary>
public sealed class LinefadinglevelCommand : CadCommandBase
{
    public const int DefaultCount = 50;

    public override string Name => "LINEFADINGLEVEL";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"LINEFADINGLEVEL fade level count <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // Zero, negatives, non-numbers and values beyond the int range all fail here, and the
        // command stays active through Continue.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("LINEFADINGLEVEL: số mức fade phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LinefadinglevelCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LINEFADINGLEVEL: đã hủy.");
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
        ctx.Settings.LinefadinglevelLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đặt số mức fade. Giá trị phải là số nguyên ≥ 1.
    /// </summary>
    public static CommandResult RunLinefadinglevel(CommandContext ctx)
        => RunLinefadinglevel(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// The parameterless overload passes the resolved count, so it stores the same number, or 50
    /// when the stored one was below 1, and marks the run.
    /// </summary>
    public static CommandResult RunLinefadinglevel(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LINEFADINGLEVEL: số mức fade phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LinefadinglevelCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any stored value below 1, such as 0 or -5, is replaced by 50 in place.
        if (!IsValidCount(settings.LinefadinglevelCount))
            settings.LinefadinglevelCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LinefadinglevelCount))
            return DefaultCount;

        return settings.LinefadinglevelCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var s = input.Trim();
        // The invariant culture is tried first, then the current culture. NumberStyles.Integer
        // allows a leading sign and surrounding whitespace but no decimals or group separators, so
        // "2.5" and "1,000" fail, while "-3" parses and is then rejected by IsValidCount.
        if (!int.TryParse(
                s,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out count)
            && !int.TryParse(
                s,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// There is no upper bound: any positive int up to 2147483647 is accepted.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 1;

    public static string FormatStatus(DraftingSettings settings)
        => $"LINEFADINGLEVEL hiện tại: count={ResolveCount(settings)}, lastRun=" +
           $"{(settings.LinefadinglevelLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LINEFADINGLEVEL = {ResolveCount(settings)}.";
}

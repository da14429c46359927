using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TREESTAT</c> command — record the <c>TREESTAT</c> setting
/// (spatial index tree statistics).
///
/// <para><b>Observable behaviour:</b></para>
/// <list type="bullet">
/// <item><c>TREESTAT</c> (no arg) → prompt hint and report the current stored value;</item>
/// <item><c>TREESTAT &lt;n&gt;</c> with <c>n</c> ≥
///   <see cref="MinCount"/> (0) and
///   <c>n</c> ≤ <see cref="MaxCount"/> (2147483647) → record in
///   <see cref="DraftingSettings.TreestatCount"/>;</item>
/// <item>Enter at the prompt → report the current value without changing it;</item>
/// <item>Any other value (negative or not an integer) →
///   Continue (stay at prompt) without changing state.</item>
/// </list>
/// </summary>
public sealed class TreestatCommand : CadCommandBase
{
    /// <summary>Canonical command name.</summary>
    public override string Name => "TREESTAT";

    /// <summary>
    /// Default <c>TREESTAT</c> count — 0.
    /// </summary>
    public const int DefaultCount = 0;

    /// <summary>
    /// Minimum integer value of <c>TREESTAT</c> — 0.
    /// </summary>
    public const int MinCount = 0;

    /// <summary>
    /// Maximum integer value of <c>TREESTAT</c> — 2147483647.
    /// </summary>
    public const int MaxCount = int.MaxValue;

    /// <summary>
    /// Print the prompt; report the current TREESTAT setting.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        // An out-of-range stored value appears in the prompt as the default 0. Start only reads
        // settings.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TREESTAT (thống kê cây không gian 0–{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Empty Enter reports the current TREESTAT setting and
    /// returns <see cref="CommandResult.Completed"/>.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>
    /// Parse an integer value; valid only in the range
    /// 0..2147483647.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank text takes the Enter path and completes with a report rather than an
        // error.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // Negatives, non-integers and numbers beyond int range all fail here. For example, "-3" or
        // "abc" keeps the command at the prompt with state unchanged.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg(
                "TREESTAT: thống kê cây không gian phải là số "
                + $"nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // The value is stored before Finish, whose message formats the stored count.
        ctx.Settings.TreestatCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Cancel — applies no state; then defers to the base cancel.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TREESTAT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Report current TREESTAT setting — returns
    /// <see cref="CommandResult.Completed"/>. Does not change a valid
    /// <see cref="DraftingSettings.TreestatCount"/>.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A negative stored count is reset to 0 here before printing, so a report may write
        // settings. A valid value is unchanged.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Finalize recording: <see cref="DraftingSettings.TreestatLastRun"/>
    /// = true; print "TREESTAT = N."; call Redraw.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The last-run flag is set only when a value is recorded. Reporting, rejecting and
        // cancelling leave it as it was.
        ctx.Settings.TreestatLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Headless entry point. Records the current
    /// <see cref="DraftingSettings.TreestatCount"/>
    /// with <c>TreestatLastRun = true</c>; emits the canonical
    /// "TREESTAT = N." message via <paramref name="ctx"/>.
    /// </summary>
    public static CommandResult RunTreestat(CommandContext ctx)
        => RunTreestat(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Same headless entry point, but receives an explicit value.
    /// Validation (<see cref="MinCount"/> ≤ n ≤ <see cref="MaxCount"/>);
    /// out-of-range values are rejected without changing state.
    /// </summary>
    public static CommandResult RunTreestat(int count, CommandContext ctx)
    {
        // This mirrors TryParseCount's range check, so the headless and interactive paths agree.
        // For example, -1 returns Continue with nothing stored.
        if (!IsValidCount(count))
        {
            ctx.Msg(
                "TREESTAT: thống kê cây không gian phải là số "
                + $"nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.TreestatCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Idempotent defaults helper — set
    /// <see cref="DraftingSettings.TreestatCount"/> to
    /// <see cref="DefaultCount"/> only when the current value is
    /// out of range. Valid recorded values are kept.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Since every int is at most int.MaxValue, only a negative value is reset to the default
        // 0.
        if (!IsValidCount(settings.TreestatCount))
        {
            settings.TreestatCount = DefaultCount;
        }
    }

    /// <summary>
    /// Resolves the effective count from the settings bag,
    /// falling back to <see cref="DefaultCount"/> if the stored value
    /// is outside the range.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.TreestatCount)
            ? settings.TreestatCount
            : DefaultCount;

    /// <summary>
    /// True when <paramref name="input"/> parses to an integer
    /// within <c>[MinCount .. MaxCount]</c> = [0 .. 2147483647]
    /// inclusive.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string t = input.Trim();
        // The invariant culture is tried first, then the current culture for locale-specific
        // signs. Surrounding whitespace is allowed, but group separators are not.
        if (!int.TryParse(
                t,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out count)
            && !int.TryParse(
                t,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }

        // The upper bound cannot fail after a successful parse, so this rejects negatives only.
        return IsValidCount(count);
    }

    /// <summary>
    /// True iff the supplied integer is a valid
    /// <c>TREESTAT</c> (0 ≤ n ≤ 2147483647).
    /// </summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Canonical operator-facing status line:
    /// <c>TREESTAT hiện tại: count=N, lastRun=…</c>,
    /// e.g. <c>TREESTAT hiện tại: count=0, lastRun=false</c>.
    /// Reused by both Start and ReportCurrent.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"TREESTAT hiện tại: " +
        $"count={ResolveCount(settings)}, " +
        $"lastRun={(settings.TreestatLastRun ? "true" : "false")}";

    /// <summary>
    /// Canonical operator-facing outcome line:
    /// <c>TREESTAT = N.</c>, e.g. <c>TREESTAT = 0.</c>
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"TREESTAT = {ResolveCount(settings)}.";
}

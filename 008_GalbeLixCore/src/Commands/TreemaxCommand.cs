using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TREEMAX</c> command — record the <c>TREEMAX</c> setting
/// (limit on the number of spatial index tree nodes).
///
/// <para><b>Observable behaviour:</b></para>
/// <list type="bullet">
/// <item><c>TREEMAX</c> (no arg) → prompt hint and report the current stored value;</item>
/// <item><c>TREEMAX &lt;n&gt;</c> with 0 ≤ <c>n</c> ≤ 2147483647 → record in
///   <see cref="DraftingSettings.TreemaxCount"/>;</item>
/// <item>Enter at the prompt → report the current value without changing it;</item>
/// <item>Any other value (negative or not an integer) →
///   Continue (stay at prompt) without changing state.</item>
/// </list>
/// </summary>
public sealed class TreemaxCommand : CadCommandBase
{
    /// <summary>Canonical command name.</summary>
    public override string Name => "TREEMAX";

    /// <summary>
    /// Default <c>TREEMAX</c> count — 10000000.
    /// </summary>
    public const int DefaultCount = 10000000;

    /// <summary>
    /// Minimum integer value of <c>TREEMAX</c> — 0.
    /// </summary>
    public const int MinCount = 0;

    /// <summary>
    /// Maximum integer value of <c>TREEMAX</c> (2147483647 = int.MaxValue).
    /// </summary>
    public const int MaxCount = int.MaxValue;

    /// <summary>
    /// Print the prompt; report the current TREEMAX setting.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        // An out-of-range stored value appears in the prompt as the default 10000000. Start writes
        // nothing.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TREEMAX (giới hạn nút cây không gian 0–{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Empty Enter reports the current TREEMAX setting and
    /// returns <see cref="CommandResult.Completed"/>.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>
    /// Parse an integer value; valid iff within 0..2147483647.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank text is handled like a bare Enter: the current value is reported and the
        // command completes.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // Any int that parses is at most int.MaxValue, so in practice only negatives and
        // non-integers fail, as do values too large for int, such as "2147483648".
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg(
                "TREEMAX: giới hạn nút cây không gian phải "
                + $"là số nguyên từ 0 đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // The value is stored before Finish so the recorded line reflects the new count.
        ctx.Settings.TreemaxCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Cancel — applies no state; then defers to the base cancel.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TREEMAX: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Report current TREEMAX setting — returns
    /// <see cref="CommandResult.Completed"/>. Does not change a valid
    /// <see cref="DraftingSettings.TreemaxCount"/>.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A negative stored count is replaced with 10000000 here, so reporting can change
        // settings. A valid count is kept.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Finalize recording: <see cref="DraftingSettings.TreemaxLastRun"/>
    /// = true; print "TREEMAX = N."; call Redraw.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The last-run flag is set only on a successful record, never by a report or cancel.
        ctx.Settings.TreemaxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Headless entry point. Records the current
    /// <see cref="DraftingSettings.TreemaxCount"/>
    /// with <c>TreemaxLastRun = true</c>; emits the canonical
    /// "TREEMAX = N." message via <paramref name="ctx"/>.
    /// </summary>
    public static CommandResult RunTreemax(CommandContext ctx)
        => RunTreemax(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Same headless entry point, but receives an
    /// explicit value rather than defaulting from
    /// <see cref="DraftingSettings.TreemaxCount"/>.
    /// Out-of-range values are rejected without changing state.
    /// </summary>
    public static CommandResult RunTreemax(int count, CommandContext ctx)
    {
        // This is the same check as the interactive path. For example, -1 is rejected and the
        // stored count is left as it was.
        if (!IsValidCount(count))
        {
            ctx.Msg(
                "TREEMAX: giới hạn nút cây không gian phải "
                + $"là số nguyên từ 0 đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.TreemaxCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Idempotent defaults helper — set
    /// <see cref="DraftingSettings.TreemaxCount"/> to
    /// <see cref="DefaultCount"/> only when the current value is
    /// out of range. Valid recorded values are kept.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // The upper bound always holds for an int, so only a negative value triggers the reset to
        // 10000000.
        if (!IsValidCount(settings.TreemaxCount))
        {
            settings.TreemaxCount = DefaultCount;
        }
    }

    /// <summary>
    /// Resolves the effective count from the settings bag,
    /// falling back to <see cref="DefaultCount"/> if the stored value
    /// is outside the range.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.TreemaxCount)
            ? settings.TreemaxCount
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
        // The invariant culture is tried first, then the current culture as a fallback for locale
        // sign symbols. Group separators such as "1,000" are not accepted by NumberStyles.Integer.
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

        // A successful parse already guarantees the upper bound, so this effectively rejects
        // negatives only.
        return IsValidCount(count);
    }

    /// <summary>
    /// True iff the supplied integer count is a valid <c>TREEMAX</c>
    /// (0 ≤ n ≤ 2147483647).
    /// </summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Canonical operator-facing status line:
    /// <c>TREEMAX hiện tại: count=N, lastRun=…</c>,
    /// e.g. <c>TREEMAX hiện tại: count=10000000, lastRun=false</c>.
    /// Reused by both Start and ReportCurrent.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"TREEMAX hiện tại: " +
        $"count={ResolveCount(settings)}, " +
        $"lastRun={(settings.TreemaxLastRun ? "true" : "false")}";

    /// <summary>
    /// Canonical operator-facing outcome line:
    /// <c>TREEMAX = {N}.</c>, e.g. <c>TREEMAX = 10000000.</c>
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"TREEMAX = {ResolveCount(settings)}.";
}

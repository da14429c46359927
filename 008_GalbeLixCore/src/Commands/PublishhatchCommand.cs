using GalbeLix.Core.Drafting;

using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PUBLISHHATCH command. Sets whether hatches are drawn in publish (for printing). Command-line
/// state machine: prompt → [Enter reports the current setting] / number (<c>0</c> or <c>1</c>) / <c>Esc</c> cancel.
/// </summary>
public sealed class PublishhatchCommand : CadCommandBase
{
    /// <summary>Default publish hatch count 1 (hatch is published for print).</summary>
    public const int DefaultCount = 1;

    /// <summary>Minimum count of publish hatch = 0 (do not publish hatch).</summary>
    public const int MinCount = 0;

    /// <summary>Maximum count of publish hatch = 1 (hatch is published for print).</summary>
    public const int MaxCount = DefaultCount;

    /// <inheritdoc />
    public override string Name => "PUBLISHHATCH";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        // An out-of-range stored count is shown as the default 1 in the prompt, but settings are
        // not rewritten until the user finishes or reports.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"PUBLISHHATCH (hatch xuất bản 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated like an empty line, so a bare Enter and null both fall through to
        // reporting the current value.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // Rejects anything outside 0..1, so "2" or "-1" re-prompts instead of being clamped.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"PUBLISHHATCH: hatch xuất bản phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Continue keeps the command open so the user can retype; nothing in settings changes
            // on bad input.
            return CommandResult.Continue;
        }

        // Only values that passed TryParseCount reach here, so the stored count is always 0 or 1.
        ctx.Settings.PublishhatchCount = count;
        return Finish(ctx);
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PUBLISHHATCH: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Report the current publish hatch on the console (does not change the setup).
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an out-of-range stored count to the default before reporting, so a report can
        // change settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Record last run + message (count already valid in settings).
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on a successful write, never by a plain report or a cancel.
        ctx.Settings.PublishhatchLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Run PUBLISHHATCH (for the host test seam).
    /// </summary>
    public static CommandResult RunPublishhatch(CommandContext ctx) =>
        RunPublishhatch(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Run PUBLISHHATCH with a new publish hatch magnitude.
    /// </summary>
    public static CommandResult RunPublishhatch(int count, CommandContext ctx)
    {
        // Same range rule as typed input; an invalid count leaves settings untouched.
        if (!IsValidCount(count))
        {
            ctx.Msg($"PUBLISHHATCH: hatch xuất bản phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.PublishhatchCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Keep the count in the valid range.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PublishhatchCount))
        {
            settings.PublishhatchCount = DefaultCount;
        }
    }

    /// <summary>
    /// Decode the current publish hatch count (default 1 when not recorded).
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.PublishhatchCount)
            ? settings.PublishhatchCount
            : DefaultCount;

    /// <summary>
    /// Decode an input string as a count.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = default;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture, so integer forms accepted by
        // either culture pass.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number that parses but lies outside 0..1 still fails, with count left holding the
        // parsed value.
        return IsValidCount(count);
    }

    /// <summary>Publish hatch count = 0 or 1.</summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Current PUBLISHHATCH status.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"PUBLISHHATCH hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PublishhatchLastRun ? "true" : "false")}";

    /// <summary>
    /// Message after recording the new publish hatch.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"PUBLISHHATCH = {ResolveCount(settings)}.";
}

/*
 * Keeps the integer setting DynucsCount within 0 to 1, defaulting to 1, and sets DynucsLastRun to
 * true whenever a value is recorded. At the prompt, empty text and Enter take the report path,
 * which repairs an out-of-range stored value before printing it. A valid value is stored and then
 * passed through Finish, which repairs, sets the flag, reports and redraws. The RunDynucs
 * overloads let callers apply a value without a prompt. Invalid text returns Continue and the
 * prompt stays open.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Setting DYNUCS: dynamic UCS on/off (0–1). Mirrors <see cref="DynpivisCommand"/> count logic.</summary>
public sealed class DynucsCommand : CadCommandBase
{
    /// <summary>
    /// The range is 0 to 1 with default 1; EnsureDefaults and ResolveCount both fall back to
    /// DefaultCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DYNUCS";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"DYNUCS (UCS động 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter does not change a valid value, but an out-of-range stored value is overwritten with
    /// DefaultCount.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("DYNUCS: UCS động phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Stored only after parsing and the range check succeed; Finish then records and reports
        // it.
        ctx.Settings.DynucsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNUCS: đã hủy.");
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
        // The repair happens before the flag and the message, so the text printed matches what
        // stays in settings.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DynucsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// For example, a stored 9 resolves to 1, and RunDynucs then stores 1 and sets lastRun.
    /// </summary>
    public static CommandResult RunDynucs(CommandContext ctx)
        => RunDynucs(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDynucs(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DYNUCS: UCS động phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DynucsCount = count;
        return Finish(ctx);
    }

    /// <summary>Ensures the value is in-range; defaults to <see cref="DefaultCount"/>.</summary>
    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.DynucsCount))
            settings.DynucsCount = DefaultCount;
    }

    /// <summary>Returns the current count from settings; falls back to <see cref="DefaultCount"/> if out-of-range.</summary>
    public static int ResolveCount(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        // Read-only fallback, used both for the prompt default and for the messages.
        if (!IsValidCount(settings.DynucsCount))
            return DefaultCount;
        return settings.DynucsCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The invariant culture is tried first, then the current culture; a successful parse is
        // still rejected unless it lies in 0 to 1.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DYNUCS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DynucsLastRun ? "true" : "false")}";

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DYNUCS = {ResolveCount(settings)}.";
}

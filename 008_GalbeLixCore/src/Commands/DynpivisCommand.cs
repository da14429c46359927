/*
 * Keeps the integer setting DynpivisCount within 0 to 2, defaulting to 1, and sets DynpivisLastRun
 * to true whenever a value is recorded. At the prompt, empty or null text and Enter go to
 * ReportCurrent, which repairs an out-of-range stored value and prints the status. A valid typed
 * value is stored and then passed through Finish, which repairs, flags, reports and redraws. The
 * RunDynpivis overloads follow the same path for callers that do not prompt. Input that cannot be
 * parsed or is out of range returns Continue, so the user can type again.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Setting DYNPIVIS: dynamic-input pointer-visibility mode (0=typing only, 1=point prompt only, 2=always).</summary>
public sealed class DynpivisCommand : CadCommandBase
{
    /// <summary>
    /// Unlike the 0–1 settings, the range here has three values, and the default is the middle one.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "DYNPIVIS";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"DYNPIVIS (hiển thị pointer input 0=khi gõ 1=khi hỏi điểm 2=luôn) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter leaves the value as it is, except that EnsureDefaults repairs a stored out-of-range
    /// value to DefaultCount.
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
            ctx.Msg("DYNPIVIS: hiển thị pointer input phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        // Assigned only after TryParseCount has confirmed the value is in range.
        ctx.Settings.DynpivisCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNPIVIS: đã hủy.");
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
        // The repair runs first, so the message printed by FormatRecorded reflects the value
        // actually kept.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DynpivisLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes the resolved current value back. For example, a stored 3 resolves to 1, so 1 is
    /// stored and lastRun is set.
    /// </summary>
    public static CommandResult RunDynpivis(CommandContext ctx)
        => RunDynpivis(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDynpivis(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DYNPIVIS: hiển thị pointer input phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DynpivisCount = count;
        return Finish(ctx);
    }

    /// <summary>Ensures the value is in-range; defaults to <see cref="DefaultCount"/>.</summary>
    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.DynpivisCount))
            settings.DynpivisCount = DefaultCount;
    }

    /// <summary>Returns the current count from settings; falls back to <see cref="DefaultCount"/> if out-of-range.</summary>
    public static int ResolveCount(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        // The fallback only affects the returned value; settings stay unchanged until
        // EnsureDefaults runs.
        if (!IsValidCount(settings.DynpivisCount))
            return DefaultCount;
        return settings.DynpivisCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The invariant culture is tried before the current culture. An in-range parse such as "2"
        // returns true; "3" parses but returns false, with count left at 3.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DYNPIVIS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DynpivisLastRun ? "true" : "false")}";

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DYNPIVIS = {ResolveCount(settings)}.";
}

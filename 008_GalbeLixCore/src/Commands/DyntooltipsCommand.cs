/*
 * Keeps the integer setting DyntooltipsCount within 0 to 1, defaulting to 1, and sets
 * DyntooltipsLastRun to true whenever a value is recorded. At the prompt, blank or null text and
 * Enter go to ReportCurrent, which repairs an out-of-range stored value and prints the status. A
 * valid value is stored and then passed through Finish, which repairs again, sets the flag,
 * reports and redraws. The RunDyntooltips overloads let callers apply a value without a prompt.
 * Bad input returns Continue and the prompt stays open.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Setting DYNTOOLTIPS: dynamic tooltips on/off (0–1).</summary>
public sealed class DyntooltipsCommand : CadCommandBase
{
    /// <summary>
    /// The default is 1, so an out-of-range stored value is repaired to the on value, not to the
    /// lower bound.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DYNTOOLTIPS";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"DYNTOOLTIPS (tooltip động 0–1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter reports the current value without reading input, but it may still write DefaultCount
    /// over an out-of-range stored value.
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
            ctx.Msg("DYNTOOLTIPS: tooltip động phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // count is in range here, because TryParseCount returns true only after IsValidCount
        // passes.
        ctx.Settings.DyntooltipsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNTOOLTIPS: đã hủy.");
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
        // EnsureDefaults matters on the RunDyntooltips path as well, since every stored value goes
        // through this repair before being reported.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DyntooltipsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// For example, a stored −1 resolves to 1, which is then written back and marked as run.
    /// </summary>
    public static CommandResult RunDyntooltips(CommandContext ctx)
        => RunDyntooltips(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDyntooltips(int count, CommandContext ctx)
    {
        // Invalid counts leave settings untouched and return Continue.
        if (!IsValidCount(count))
        {
            ctx.Msg("DYNTOOLTIPS: tooltip động phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DyntooltipsCount = count;
        return Finish(ctx);
    }

    /// <summary>Ensures the value is in-range; defaults to <see cref="DefaultCount"/>.</summary>
    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.DyntooltipsCount))
            settings.DyntooltipsCount = DefaultCount;
    }

    /// <summary>Returns the current count from settings; falls back to <see cref="DefaultCount"/> if out-of-range.</summary>
    public static int ResolveCount(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        // Returns DefaultCount for out-of-range values without writing it back to settings.
        if (!IsValidCount(settings.DyntooltipsCount))
            return DefaultCount;
        return settings.DyntooltipsCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // When both parses fail, count is 0 and false is returned; when a parse succeeds with an
        // out-of-range value, the parsed value stays in count.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DYNTOOLTIPS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DyntooltipsLastRun ? "true" : "false")}";

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DYNTOOLTIPS = {ResolveCount(settings)}.";
}

/*
 * Views or sets a cursor badge count limited to 0 or 1, defaulting to 1, in the shared drafting
 * settings. Typed text goes through TryParseCount, and a valid value is stored and passed to
 * Finish. Finish repairs any out-of-range stored value, sets the last-run flag, reports the result
 * and redraws. A blank entry or Enter only reports the current state. The static Run overloads let
 * other code apply a value through the same validation and Finish path.
 */
namespace GalbeLix.Core.Commands;

public sealed class CursorbadgeCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CURSORBADGE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CURSORBADGE (huy hiệu con trỏ 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);

        // TryParseCount already applies the 0–1 range, so "2" is refused here with a message and
        // the command stays active for another entry.
        if (!TryParseCount(line, out var count))
        {
            ctx.Msg("CURSORBADGE: huy hiệu con trỏ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CursorbadgeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CURSORBADGE: đã hủy.");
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
        ctx.Settings.CursorbadgeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved count, so a stored 5 becomes 1 and the last-run flag is set even
    /// though nothing was typed.
    /// </summary>
    public static CommandResult RunCursorbadge(CommandContext ctx) =>
        RunCursorbadge(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCursorbadge(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CURSORBADGE: huy hiệu con trỏ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CursorbadgeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the default back into settings, unlike ResolveCount, which only substitutes it when
    /// reading.
    /// </summary>
    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.CursorbadgeCount))
            settings.CursorbadgeCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings) =>
        IsValidCount(settings.CursorbadgeCount) ? settings.CursorbadgeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var text = input.Trim();
        // Invariant culture is tried first and the current culture only as a fallback. A failed
        // first attempt leaves count at 0 before the second attempt overwrites it.
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings) =>
        $"CURSORBADGE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CursorbadgeLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings) =>
        $"CURSORBADGE = {ResolveCount(settings)}.";
}

/*
 * Manages TextqltyCount, an integer from 0 to 100 held in the shared drafting settings, with
 * DefaultCount used in place of any stored value outside that range. Interactive input is trimmed
 * and parsed by TryParseCount. Valid numbers are stored and passed to Finish, which applies
 * EnsureDefaults, sets TextqltyLastRun, reports and redraws, while empty input only reports. The
 * script overloads take the same route, checking with IsValidCount before storing.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXTQLTY — Legacy 3.6 text quality count (0–100).
/// </summary>
public sealed class TextqltyCommand : CadCommandBase
{
    /// <summary>
    /// Mid-range default used whenever the stored value falls outside 0–100.
    /// </summary>
    public const int DefaultCount = 50;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "TEXTQLTY";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TEXTQLTY text quality count <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // For example "101" fails the range check, and "12.5" is not an integer under
        // NumberStyles.Integer, so both are rejected here.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("TEXTQLTY: mức chất lượng chữ phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextqltyCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTQLTY: đã hủy.");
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
        ctx.Settings.TextqltyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Script: <c>(setq textqlty &amp;#40;n&amp;#41; ...)</c></summary>
    public static CommandResult RunTextqlty(CommandContext ctx)
        => RunTextqlty(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// The context-only overload passes in the resolved value, so it rewrites a stored out-of-range
    /// number as 50 and marks a run.
    /// </summary>
    public static CommandResult RunTextqlty(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TEXTQLTY: mức chất lượng chữ phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextqltyCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Writes 50 back for values such as -5 or 200.
        if (!IsValidCount(settings.TextqltyCount))
            settings.TextqltyCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.TextqltyCount))
            return DefaultCount;
        return settings.TextqltyCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string raw = input.Trim();
        // The current culture is tried only after the invariant parse fails.
        if (!int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive: 0 and 100 are valid.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"TEXTQLTY hiện tại: count={count}, " +
               $"lastRun={(settings.TextqltyLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"TEXTQLTY = {count}.";
    }
}

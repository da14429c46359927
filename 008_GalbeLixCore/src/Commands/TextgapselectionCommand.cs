/*
 * Keeps an integer setting, TextgapselectionCount, limited to MinCount..MaxCount (0 to 1) on the
 * shared drafting settings. Typed text goes through TryParseCount. A valid number is stored before
 * Finish marks TextgapselectionLastRun, prints the new value and redraws; empty input or Enter
 * only reports. Reads through ResolveCount substitute DefaultCount for an out-of-range value
 * without storing it. EnsureDefaults, called by both ReportCurrent and Finish, writes that default
 * back.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXTGAPSELECTION — Legacy 3.6 textgapselection (count 0–1).
/// </summary>
public sealed class TextgapselectionCommand : CadCommandBase
{
    /// <summary>
    /// The default lies inside the range, so EnsureDefaults always leaves a valid value.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TEXTGAPSELECTION";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TEXTGAPSELECTION (textgapselection 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Whitespace-only input trims to empty and is treated as Enter, reporting without any
        // change.
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Parse failures and out-of-range numbers both land here; for example "2" parses but fails
        // the range check.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("TEXTGAPSELECTION: textgapselection phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextgapselectionCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTGAPSELECTION: đã hủy.");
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
        // Set even when the stored count equals the previous one.
        ctx.Settings.TextgapselectionLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Script: <c>(setq textgapselection &amp;#40;count&amp;#41; ...)</c></summary>
    public static CommandResult RunTextgapselection(CommandContext ctx)
        => RunTextgapselection(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Validates an already numeric value; an invalid count is reported, returns Continue and
    /// leaves the setting untouched.
    /// </summary>
    public static CommandResult RunTextgapselection(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TEXTGAPSELECTION: textgapselection phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextgapselectionCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.TextgapselectionCount))
            settings.TextgapselectionCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.TextgapselectionCount))
            return DefaultCount;
        return settings.TextgapselectionCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string raw = input.Trim();
        // The invariant culture is tried first, then the current culture. NumberStyles.Integer
        // allows surrounding whitespace and a leading sign, so "-0" yields 0 and passes.
        if (!int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // The range check runs after parsing, so "5" returns false even though it is a number.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"TEXTGAPSELECTION hiện tại: count={count}, " +
               $"lastRun={(settings.TextgapselectionLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"TEXTGAPSELECTION = {count}.";
    }
}

/*
 * Holds an integer from 0 to 2, TextoutputfileformatCount, in the shared drafting settings. It is
 * set from typed text or the static Run overloads and reported on Enter. A value must parse as an
 * integer and fall within MinCount..MaxCount. Finish then applies EnsureDefaults, marks
 * TextoutputfileformatLastRun, prints and redraws. Readers use ResolveCount, which maps an invalid
 * stored value to DefaultCount without changing the settings.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXTOUTPUTFILEFORMAT — Legacy 3.6 text output file format (0–2).
/// </summary>
public sealed class TextoutputfileformatCommand : CadCommandBase
{
    /// <summary>
    /// Zero is both the default and the minimum, so an invalid stored value reads the same as an
    /// explicit 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "TEXTOUTPUTFILEFORMAT";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so an out-of-range stored number appears as 0.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TEXTOUTPUTFILEFORMAT (text output file format 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Enter and whitespace-only text take the same report path, which leaves the value alone
        // apart from EnsureDefaults.
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // For example "3" parses but fails the 0–2 check, so the message appears and the prompt
        // stays open.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("TEXTOUTPUTFILEFORMAT: text output file format phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextoutputfileformatCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTOUTPUTFILEFORMAT: đã hủy.");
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
        // Finish performs no range check of its own; each caller stores a checked value first.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.TextoutputfileformatLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Script: <c>(setq textoutputfileformat &amp;#40;n&amp;#41; ...)</c></summary>
    public static CommandResult RunTextoutputfileformat(CommandContext ctx)
        => RunTextoutputfileformat(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Script path for an explicit number; an invalid count is reported and returns Continue
    /// without touching the setting.
    /// </summary>
    public static CommandResult RunTextoutputfileformat(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TEXTOUTPUTFILEFORMAT: text output file format phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextoutputfileformatCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Overwrites any out-of-range value, such as -1 or 7, with 0.
        if (!IsValidCount(settings.TextoutputfileformatCount))
            settings.TextoutputfileformatCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.TextoutputfileformatCount))
            return DefaultCount;
        return settings.TextoutputfileformatCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string raw = input.Trim();
        // Parsing takes two attempts, invariant culture and then current culture; a failed attempt
        // leaves count at 0, but the method returns false.
        if (!int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"TEXTOUTPUTFILEFORMAT hiện tại: count={count}, " +
               $"lastRun={(settings.TextoutputfileformatLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"TEXTOUTPUTFILEFORMAT = {count}.";
    }
}

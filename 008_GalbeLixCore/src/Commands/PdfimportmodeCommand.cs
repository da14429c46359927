/*
 * Keeps the PDF import mode, an integer from 0 to 2, in ctx.Settings.PdfimportmodeCount. Typed
 * text goes through TryParseCount and the static RunPdfimportmode overloads go through
 * IsValidCount. Both paths store the value and end in Finish, which stamps PdfimportmodeLastRun,
 * prints and redraws. Stored values outside the range are never shown: ResolveCount substitutes
 * DefaultCount when reading, and EnsureDefaults writes that default back whenever a report or
 * Finish runs.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PDF import mode (0–2).</summary>
public sealed class PdfimportmodeCommand : CadCommandBase
{
    /// <summary>
    /// The fallback used by both ResolveCount and EnsureDefaults when the stored value is out of
    /// range.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "PDFIMPORTMODE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"PDFIMPORTMODE (pdfimportmode 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Blank input reports the current value and completes without storing anything.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // A parse failure or a range failure keeps the command open with Continue and leaves the
        // settings untouched.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("PDFIMPORTMODE: pdfimportmode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.PdfimportmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PDFIMPORTMODE: đã hủy.");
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
        ctx.Settings.PdfimportmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Parameter mode: validate first, then stamp last-run.</summary>
    public static CommandResult RunPdfimportmode(CommandContext ctx) =>
        RunPdfimportmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// An out-of-range value such as 3 prints the error and returns Continue, leaving the settings
    /// and the last-run flag alone. The parameterless overload passes ResolveCount's result here,
    /// so a stored 9 is rewritten as 0 and stamped.
    /// </summary>
    public static CommandResult RunPdfimportmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PDFIMPORTMODE: pdfimportmode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.PdfimportmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PdfimportmodeCount))
            settings.PdfimportmodeCount = DefaultCount;
    }

    /// <summary>
    /// Read-only: an out-of-range stored value such as -1 yields 0 here but stays -1 in the
    /// settings until EnsureDefaults runs.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PdfimportmodeCount))
            return DefaultCount;

        return settings.PdfimportmodeCount;
    }

    /// <summary>
    /// Trims its own input so that API callers need not; invariant digits are tried before the
    /// current culture.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A number that parses but is out of range, such as "5", returns false with count holding
        // 5, so callers must check the result rather than the out value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"PDFIMPORTMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PdfimportmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PDFIMPORTMODE = {ResolveCount(settings)}.";
}

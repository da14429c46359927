/*
 * Holds the SHX-as-shape flag for PDF import, 0 or 1, in ctx.Settings.PdfshxCount, with a default
 * of 1. User text must pass TryParseCount and programmatic calls must pass IsValidCount before the
 * value is stored. Both then go through Finish, which normalizes the settings, sets PdfshxLastRun,
 * prints the recorded value and redraws. Status text and prompts read through ResolveCount, so an
 * out-of-range stored number shows as 1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SHX as shape flag (0/1).</summary>
public sealed class PdfshxCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PDFSHX";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"PDFSHX (pdfshx 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Enter with nothing typed only reports; it does not set the last-run flag.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // A failed parse, or any value other than 0 or 1, returns Continue so the user can type
        // again.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("PDFSHX: pdfshx phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PdfshxCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PDFSHX: đã hủy.");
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
        // Normalizing before the message keeps the stored value and the printed value the same.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PdfshxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunPdfshx(CommandContext ctx) =>
        RunPdfshx(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Rejects out-of-range arguments such as -1 with Continue and leaves the settings and the flag
    /// unchanged.
    /// </summary>
    public static CommandResult RunPdfshx(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PDFSHX: pdfshx phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PdfshxCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PdfshxCount))
            settings.PdfshxCount = DefaultCount;
    }

    /// <summary>
    /// Does not modify the settings; it only substitutes 1 when the stored value is outside 0..1.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PdfshxCount))
            return DefaultCount;

        return settings.PdfshxCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        // On blank input the method returns false with count 0.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture comes first and the current culture is the fallback; both allow a
        // leading sign and surrounding whitespace.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"PDFSHX hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PdfshxLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PDFSHX = {ResolveCount(settings)}.";
}

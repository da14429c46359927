/*
 * Holds the underlay snap switch, 0 or 1, in ctx.Settings.PdfosnapCount, with a default of 1. Text
 * entry and the static RunPdfosnap overloads both validate and store the value. Both then end in
 * Finish, which sets PdfosnapLastRun, reports the value and redraws. Reading goes through
 * ResolveCount, which hides out-of-range stored values behind the default, while ReportCurrent and
 * Finish call EnsureDefaults to write that default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Underlay snap switch (0/1).</summary>
public sealed class PdfosnapCommand : CadCommandBase
{
    /// <summary>
    /// The default is on: an invalid stored value such as 2 reads as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PDFOSNAP";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so an invalid stored number appears as the default.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"PDFOSNAP (pdfosnap 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Invalid text such as "2" or "yes" keeps the command waiting with Continue.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("PDFOSNAP: pdfosnap phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PdfosnapCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PDFOSNAP: đã hủy.");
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
        ctx.Settings.PdfosnapLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current value. ResolveCount yields only 0 or 1, so this path always reaches
    /// Finish and stamps the last-run flag.
    /// </summary>
    public static CommandResult RunPdfosnap(CommandContext ctx) =>
        RunPdfosnap(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPdfosnap(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PDFOSNAP: pdfosnap phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PdfosnapCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PdfosnapCount))
            settings.PdfosnapCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PdfosnapCount))
            return DefaultCount;

        return settings.PdfosnapCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        // On blank input the method returns false with count 0; otherwise count holds whatever the
        // last TryParse produced.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // The range check comes last: "1" returns true, while "7" parses but returns false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"PDFOSNAP hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PdfosnapLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PDFOSNAP = {ResolveCount(settings)}.";
}

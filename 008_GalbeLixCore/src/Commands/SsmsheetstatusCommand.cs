/*
 * Command and helpers that keep DraftingSettings.SsmsheetstatusCount in the inclusive range 0 to
 * 2, defaulting to 2. Start shows the resolved value; typed text must pass TryParseCount, and
 * RunSsmsheetstatus callers must pass IsValidCount. Any stored change finishes through Finish,
 * which rewrites an invalid value to 2, sets SsmsheetstatusLastRun, reports and redraws. Blank
 * input reports without setting the flag.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SSMSHEETSTATUS count (AutoCAD SSMSHEETSTATUS; trạng thái sheet 0–2).</summary>
public sealed class SsmsheetstatusCommand : CadCommandBase
{
    /// <summary>
    /// Equal to MaxCount, so an invalid stored value such as -1 resolves to 2, not 0.
    /// </summary>
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "SSMSHEETSTATUS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"SSMSHEETSTATUS (trạng thái sheet 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // "3" parses but is out of range, so the value is kept and Continue is returned.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("SSMSHEETSTATUS: trạng thái sheet phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.SsmsheetstatusCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SSMSHEETSTATUS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes 2 into settings if the stored value is outside 0–2, before it is shown.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Runs first so an invalid stored value is saved as 2 before the recorded message reads
        // it.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SsmsheetstatusLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ResolveCount keeps the value within 0–2, so this always finishes and re-stores it.
    /// </summary>
    public static CommandResult RunSsmsheetstatus(CommandContext ctx) => RunSsmsheetstatus(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSsmsheetstatus(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SSMSHEETSTATUS: trạng thái sheet phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.SsmsheetstatusCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SsmsheetstatusCount))
        {
            settings.SsmsheetstatusCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SsmsheetstatusCount)
            ? settings.SsmsheetstatusCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Falls back to the current culture only when invariant parsing fails.
        // NumberStyles.Integer permits a leading sign, so "-0" parses to 0 and passes.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A parsed but out-of-range number, e.g. 5, returns false while count still holds 5.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"SSMSHEETSTATUS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SsmsheetstatusLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SSMSHEETSTATUS = {ResolveCount(settings)}.";
}

/*
 * Reads and stores the integer CenterexeCount setting in the range 0 to 100, falling back to 0
 * when the stored value is outside it. The prompt shows the resolved value, and Enter or empty
 * text just reports it. Valid text is saved and Finish sets CenterexeLastRun, prints the recorded
 * value and redraws. Invalid text answers with a message and Continue, keeping the prompt active.
 * The static RunCenterexe overloads store and finish without going through the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Giống AutoCAD CENTEREXE / CENTEREXE — kéo dài center line ngoài crosshair tâm.</summary>
public sealed class CenterexeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "CENTEREXE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CENTEREXE (center mark extension 0-100) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is normalized to empty so it is handled like a bare Enter.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("CENTEREXE: center mark extension phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterexeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTEREXE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Any out-of-range stored count is reset to 0 before the status is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CenterexeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCenterexe(CommandContext ctx)
    {
        // Passing the resolved value back through the validating overload always succeeds and sets
        // the last-run flag.
        return RunCenterexe(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunCenterexe(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CENTEREXE: center mark extension phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterexeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CenterexeCount))
            settings.CenterexeCount = DefaultCount;
    }

    /// <summary>
    /// Reads only: an invalid stored count shows as 0 but is not replaced until EnsureDefaults
    /// runs.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CenterexeCount))
            return DefaultCount;

        return settings.CenterexeCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // Example: "12" passes with count 12, "abc" fails both cultures, and "200" parses but is
        // outside 0 to 100, so false is returned.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTEREXE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CenterexeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTEREXE = {ResolveCount(settings)}.";
}

/*
 * Keeps a 0–1 integer setting in DraftingSettings.VprotateassocCount, with 1 as the fallback.
 * Start shows the resolved value in the prompt, OnText parses and range-checks typed input, and
 * Enter only reports the current state. Every accepted value goes through Finish, whether it was
 * typed or passed to RunVprotateassoc. Finish repairs an invalid stored value, sets the last-run
 * flag, prints the recorded value and redraws. Displayed values come from ResolveCount, so an
 * out-of-range stored number appears as 1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class VprotateassocCommand : CadCommandBase
{
    public override string Name => "VPROTATEASSOC";

    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"VPROTATEASSOC (liên kết xoay viewport {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty, so both a bare Enter and null text fall through to
        // OnEnter and complete with a status report.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"VPROTATEASSOC: liên kết xoay viewport phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // TryParseCount has already enforced 0–1 by this point, so the EnsureDefaults call inside
        // Finish never alters the value written here.
        ctx.Settings.VprotateassocCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VPROTATEASSOC: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also repairs state: a stored out-of-range value such as 5 is overwritten with
        // DefaultCount before the status line is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.VprotateassocLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunVprotateassoc(CommandContext ctx) =>
        RunVprotateassoc(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunVprotateassoc(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"VPROTATEASSOC: liên kết xoay viewport phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.VprotateassocCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.VprotateassocCount))
            settings.VprotateassocCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.VprotateassocCount))
            return DefaultCount;
        return settings.VprotateassocCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The invariant culture is tried first and the current culture second.
        // NumberStyles.Integer allows a leading sign, so "+1" gives 1. "2" parses but still
        // returns false at the range check.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"VPROTATEASSOC hiện tại: count={ResolveCount(settings)}, lastRun={(settings.VprotateassocLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"VPROTATEASSOC = {ResolveCount(settings)}.";
}

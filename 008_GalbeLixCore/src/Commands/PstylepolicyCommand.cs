/*
 * Reads and sets the plot style policy, an integer limited to 0 or 1 in the drafting settings,
 * with 1 as the default. OnText parses with TryParseCount and stores the value through Finish,
 * which repairs invalid values, sets lastRun, prints the recorded value and redraws; Enter and
 * ReportCurrent only print the status. Reads use ResolveCount, so an invalid stored value shows as
 * 1, and EnsureDefaults makes that fallback permanent.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands;

/// <summary>PSTYLEPOLICY typed command: chính sách plot style (số nguyên 0–1).</summary>
public sealed class PstylepolicyCommand : CadCommandBase
{
    /// <summary>
    /// The default equals the upper bound, so resolving anything but 0 gives 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PSTYLEPOLICY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"PSTYLEPOLICY (chính sách plot style {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg($"PSTYLEPOLICY: chính sách plot style phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.PstylepolicyCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PSTYLEPOLICY: đã hủy.");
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
        ctx.Settings.PstylepolicyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current resolved value as if typed, marking lastRun; an invalid stored value
    /// such as 3 is saved as 1.
    /// </summary>
    public static CommandResult RunPstylepolicy(CommandContext ctx) =>
        RunPstylepolicy(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Checks the range first, so a caller passing 7 gets Continue and no change.
    /// </summary>
    public static CommandResult RunPstylepolicy(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"PSTYLEPOLICY: chính sách plot style phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.PstylepolicyCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PstylepolicyCount))
            settings.PstylepolicyCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.PstylepolicyCount) ? settings.PstylepolicyCount : DefaultCount;

    /// <summary>
    /// Blank input returns false before parsing; NumberStyles.Integer allows a sign and surrounding
    /// spaces, so "+1" is accepted and "-1" fails only on range.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();

        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A false result can leave the parsed number in count, so the return value alone decides
        // whether it is used.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Status uses the resolved value, so an invalid stored number never appears in the message.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"PSTYLEPOLICY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PstylepolicyLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PSTYLEPOLICY = {ResolveCount(settings)}.";
}

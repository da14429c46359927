/*
 * Lets the user view or set DraftingSettings.DigitsCount, an integer kept between MinCount and
 * MaxCount. TryParseCount parses the typed text and, if it is in range, the value is stored and
 * passed to Finish, which marks DigitsLastRun, echoes the value and redraws. Blank input or Enter
 * only reports status. A stored count outside 0–8 is read as DefaultCount and written back by
 * EnsureDefaults before a report or finish.
 */
using System.Globalization;

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIGITS — fractional decimal digits for edit fields / angular display precision.
/// </summary>
public sealed class DigitsCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount must stay inside MinCount..MaxCount, since it is the repair value for
    /// out-of-range counts.
    /// </summary>
    public const int DefaultCount = 6;
    public const int MinCount = 0;
    public const int MaxCount = 8;

    public override string Name => "DIGITS";

    public override void Start(CommandContext ctx)
    {
        var cur = ResolveCount(ctx.Settings);
        Prompt = $"DIGITS (số chữ số thập phân 0-8) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // A non-integer and an out-of-range integer get the same message and keep the prompt open
        // through Continue.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DIGITS: số chữ số thập phân phải là số nguyên từ 0 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.DigitsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIGITS: đã hủy.");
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
        ctx.Settings.DigitsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved count, so a stored 12 is reset to 6 and recorded as a run.
    /// </summary>
    public static CommandResult RunDigits(CommandContext ctx)
        => RunDigits(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDigits(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DIGITS: số chữ số thập phân phải là số nguyên từ 0 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.DigitsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DigitsCount))
            settings.DigitsCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.DigitsCount) ? settings.DigitsCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Tries invariant culture, then current culture. "2.5" fails both because
        // NumberStyles.Integer allows no decimal point, while " 3 " gives 3.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Only 0–8 passes, so "9" or "-1" returns false even though it parsed.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Shows the resolved count, so an invalid stored value appears as 6.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"DIGITS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DigitsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DIGITS = {ResolveCount(settings)}.";
}

/*
 * Holds and reports the quick-properties mode as an integer 0 or 1 in
 * DraftingSettings.QpmodeCount. Typed input can be ON, OFF, 0 or 1. A valid value is written and
 * Finish marks QpmodeLastRun, while Enter or blank text only reports. Stored values outside the
 * range read as DefaultCount, and EnsureDefaults also writes that default back into settings.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>QPMMODE — quick properties mode (0/1/ON/OFF).</summary>
public sealed class QpmodeCommand : CadCommandBase
{
    public override string Name => "QPMMODE";

    /// <summary>
    /// The default resolves to 0, so an out-of-range stored mode reads as off.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"QPMMODE (chế độ Quick Properties 0-1, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// A plain report that changes neither the mode nor QpmodeLastRun.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Rejected input prints the accepted forms and keeps the command open for another answer.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("QPMMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.QpmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("QPMMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs before the flag and the message, so the recorded value printed is always
    /// in range.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.QpmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The parameterless form re-applies the resolved mode; an invalid stored value becomes 0 and
    /// is marked as run.
    /// </summary>
    public static CommandResult RunQpmode(CommandContext ctx)
        => RunQpmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunQpmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("QPMMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.QpmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.QpmodeCount))
            settings.QpmodeCount = DefaultCount;
    }

    /// <summary>
    /// Reads without writing: for example, a stored 5 returns 0 here, but settings still hold 5
    /// until EnsureDefaults runs.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.QpmodeCount))
            return DefaultCount;

        return settings.QpmodeCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Keywords are checked before number parsing, case-insensitively, so "on" gives 1 and
        // "Off" gives 0.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
        {
            count = 1;
            return true;
        }

        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
        {
            count = 0;
            return true;
        }

        // Other integers are tried in the invariant culture, then the current one, and must still
        // fall in 0..1, so "2" fails.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"QPMMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.QpmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"QPMMODE = {ResolveCount(settings)}.";
}

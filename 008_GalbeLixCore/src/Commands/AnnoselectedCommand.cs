/*
 * Shows or sets AnnoselectedCount, a 0–1 integer with a default of 0, through a prompt or through
 * static calls. Start displays the resolved value without changing settings. OnText parses and
 * range-checks the input, stores it, and hands off to Finish, which sets the last-run flag, echoes
 * the value and redraws. Enter reports the status instead and completes, repairing an out-of-range
 * stored value to 0 first.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AnnoselectedCommand : CadCommandBase
{
    /// <summary>
    /// The default here is 0, so any invalid stored value both resolves and is repaired to 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ANNOSELECTED";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ANNOSELECTED (annoselected {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    /// <summary>
    /// Empty or null text is treated as Enter. Out-of-range or non-numeric input returns Continue
    /// with the range message, leaving the prompt open.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"ANNOSELECTED: annoselected phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnoselectedCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // The cancel note is printed before the base cancel handling runs.
        ctx.Msg("ANNOSELECTED: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt <see cref="DraftingSettings.AnnoselectedCount"/>, đánh dấu đã chạy.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // The repair runs before the last-run flag is set and the value is echoed, so the message
        // never shows an out-of-range count.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AnnoselectedLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-runs Finish with the resolved value, which writes 0 back when the stored value is
    /// invalid.
    /// </summary>
    public static CommandResult RunAnnoselected(CommandContext ctx)
    {
        return RunAnnoselected(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunAnnoselected(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"ANNOSELECTED: annoselected phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnoselectedCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AnnoselectedCount))
            settings.AnnoselectedCount = DefaultCount;
    }

    /// <summary>
    /// For example, a stored -3 resolves to 0 here while the setting itself stays -3.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.AnnoselectedCount)
            ? settings.AnnoselectedCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Parsing tries invariant culture first and the current culture second. Text such as "1.0"
        // fails both, because the Integer style has no decimal point.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Parsed numbers outside 0–1 count as failures, so OnText never stores them.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"ANNOSELECTED hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AnnoselectedLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"ANNOSELECTED = {ResolveCount(settings)}.";
    }
}

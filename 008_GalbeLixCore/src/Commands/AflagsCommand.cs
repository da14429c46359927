/*
 * Shows or stores the AFLAGS count in DraftingSettings as an integer from 0 to 15. Typed text is
 * trimmed, parsed as an integer with the invariant culture, then the current culture, and
 * range-checked. A valid value goes into AflagsCount, and Finish sets AflagsLastRun, reports and
 * redraws. Enter or blank input only reports the value. A stored count outside the range reads as
 * 0, and EnsureDefaults writes 0 back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD AFLAGS — cờ thuộc tính đối tượng (0–15), lưu count.</summary>
public sealed class AflagsCommand : CadCommandBase
{
    /// <summary>
    /// The bounds are inclusive, so -1 and 16 are rejected and 0 and 15 accepted. DefaultCount also
    /// serves as the fallback for invalid stored values.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 15;

    public override string Name => "AFLAGS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"AFLAGS (cờ thuộc tính 0-15) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        // Invalid text keeps the command open with Continue. Nothing is stored until a value
        // parses and fits the range.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("AFLAGS: cờ thuộc tính phải là số nguyên từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.AflagsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AFLAGS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Called after the count is stored. EnsureDefaults only matters when the count was set outside
    /// this class.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AflagsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved count, which turns an invalid stored value into 0 and marks the run.
    /// </summary>
    public static CommandResult RunAflags(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunAflags(count, ctx);
    }

    public static CommandResult RunAflags(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("AFLAGS: cờ thuộc tính phải là số nguyên từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.AflagsCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the default back into settings, while ResolveCount only substitutes it when reading.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AflagsCount))
        {
            settings.AflagsCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AflagsCount))
        {
            return DefaultCount;
        }

        return settings.AflagsCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // count starts at DefaultCount, but a successful parse overwrites it even when the result
        // is out of range. For example, "20" returns false with count 20.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var lastRun = settings.AflagsLastRun ? "true" : "false";
        return $"AFLAGS hiện tại: count={count}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"AFLAGS = {count}.";
    }
}

/*
 * Stores LAYOUTREGENCTL, an integer from 0 to 2 that defaults to 2, in DraftingSettings and marks
 * the command as run. A typed value goes through TryParseCount and, if it is in range, is written
 * and passed to Finish. Finish normalizes, sets LayoutregenctlLastRun and reports. Enter or blank
 * text only reports the current state. ResolveCount and EnsureDefaults share IsValidCount, so any
 * out-of-range stored value reads as, and is rewritten to, 2.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYOUTREGENCTL — nhập một số nguyên từ 0–2 để ghi lại giá trị "LAYOUTREGENCTL" mới.
/// </summary>
public sealed class LayoutregenctlCommand : CadCommandBase
{
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "LAYOUTREGENCTL";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, for example <2> when the stored value is -1,
        // without writing it.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"LAYOUTREGENCTL (điều khiển regen layout 0–2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty and is handled exactly like Enter.
        string line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
        {
            return OnEnter(ctx);
        }

        // Input that fails to parse or falls outside 0–2 keeps the command open with Continue.
        if (!TryParseCount(line, out int count))
        {
            ctx.Msg("LAYOUTREGENCTL: điều khiển regen layout phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayoutregenctlCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LAYOUTREGENCTL: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // This report rewrites an out-of-range stored value to 2 before printing it, but it does
        // not set LastRun.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LayoutregenctlLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes back the resolved value, which turns a stored -1 into 2 and records the run.
    /// </summary>
    public static CommandResult RunLayoutregenctl(CommandContext ctx)
    {
        return RunLayoutregenctl(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunLayoutregenctl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LAYOUTREGENCTL: điều khiển regen layout phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayoutregenctlCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LayoutregenctlCount))
        {
            settings.LayoutregenctlCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LayoutregenctlCount))
        {
            return DefaultCount;
        }

        return settings.LayoutregenctlCount;
    }

    /// <summary>
    /// The out value is the parsed number even when the range check fails; for example, "3" returns
    /// false with count 3. Callers write it only on true.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        // The current culture is tried only when the invariant parse fails, so input the invariant
        // culture accepts is never read another way.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"LAYOUTREGENCTL hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.LayoutregenctlLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LAYOUTREGENCTL = {ResolveCount(settings)}.";
    }
}

/*
 * Runs an interactive command for one session value, ctx.Settings.MateditorstateCount, and accepts
 * only 0 or 1. Typed text goes through TryParseCount; a valid value is stored and Finish records
 * the run, while Enter or blank text only reports the current state. ResolveCount swaps in the
 * default for an out-of-range stored value but does not write it back. EnsureDefaults does write
 * the default back, and both Finish and ReportCurrent call it before formatting.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Tiện ích — MATEDITORSTATE (giá trị nguyên 0–1, mặc định 0), lưu theo phiên.
/// </summary>
public sealed class MateditorstateCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "MATEDITORSTATE";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value. A stored 5 is shown as <0>, but the setting stays 5
        // until ReportCurrent or Finish repairs it.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"MATEDITORSTATE (mateditorstate 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // Text that does not parse, or is out of range such as "2", returns Continue instead of
        // Completed, so the user can type again.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("MATEDITORSTATE: mateditorstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.MateditorstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MATEDITORSTATE: đã hủy.");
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
        // Only the Finish path sets this flag; ReportCurrent leaves it unchanged.
        ctx.Settings.MateditorstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the resolved value again. A stored -3 resolves to 0, passes validation and is written
    /// back before Finish runs.
    /// </summary>
    public static CommandResult RunMateditorstate(CommandContext ctx)
        => RunMateditorstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMateditorstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MATEDITORSTATE: mateditorstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.MateditorstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MateditorstateCount))
        {
            settings.MateditorstateCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MateditorstateCount))
        {
            return DefaultCount;
        }

        return settings.MateditorstateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // NumberStyles.Integer allows surrounding white space and a leading sign but no group
        // separators. The current culture is tried only after the invariant parse fails. A parsed
        // "-1" leaves count at -1 and returns false at the range check.
        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"MATEDITORSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MateditorstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MATEDITORSTATE = {ResolveCount(settings)}.";
}

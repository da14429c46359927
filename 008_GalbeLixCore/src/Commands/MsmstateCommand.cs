/*
 * Reads and sets the MSMSTATE integer kept in DraftingSettings, limited to 0..1 with default 0.
 * Start shows the resolved current value as the prompt default. Typed text is parsed and stored,
 * while Enter or blank text only reports. Both success paths end in Finish, which repairs an
 * out-of-range stored value, sets MsmstateLastRun, echoes the value and redraws. Invalid input
 * returns Continue instead of Completed.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>MSMSTATE</c> — trạng thái bộ quản lý tập bản vẽ (0–1, mặc định 0).
/// </summary>
public sealed class MsmstateCommand : CadCommandBase
{
    /// <summary>
    /// Range and default are the only validity rule; every check in this class goes through
    /// IsValidCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "MSMSTATE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"MSMSTATE (trạng thái bộ quản lý tập bản vẽ 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and blank input is treated as Enter, so it reports without storing
        // anything.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (TryParseCount(trimmed, out int count) == false)
        {
            ctx.Msg("MSMSTATE: trạng thái bộ quản lý tập bản vẽ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The value is written only after TryParseCount has confirmed it lies in 0..1.
        ctx.Settings.MsmstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MSMSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// EnsureDefaults writes the default back into settings, so even a plain report can change a
    /// stored out-of-range value.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set here only, so it marks that a value was recorded, not that the command
        // was opened.
        ctx.Settings.MsmstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunMsmstate(CommandContext ctx)
    {
        // Re-applies the resolved stored value: a stored 5 resolves to 0, which is then written
        // and recorded.
        return RunMsmstate(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunMsmstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MSMSTATE: trạng thái bộ quản lý tập bản vẽ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.MsmstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MsmstateCount))
            settings.MsmstateCount = DefaultCount;
    }

    /// <summary>
    /// Unlike EnsureDefaults this only reads: a stored -3 returns 0 but leaves settings as they
    /// are.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MsmstateCount))
            return DefaultCount;
        return settings.MsmstateCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture; a number that parses but
        // lies outside 0..1 still fails, e.g. "2" returns false with count left at 2.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) == false
            && int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count) == false)
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"MSMSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MsmstateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"MSMSTATE = {ResolveCount(settings)}.";
    }
}

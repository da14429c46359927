/*
 * Stores a single integer setting, limited to 0..1, in the drafting settings. It shows the value
 * in the prompt and the status line. Typed input goes through OnText, which parses and stores the
 * value and then calls Finish. The static RunGriptooltip overloads follow the same validate, store
 * and Finish path without a prompt. Finish and ReportCurrent both reset an out-of-range stored
 * value to the default before printing, and Finish also sets the lastRun flag and requests a
 * redraw.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>GRIPTOOLTIP — numeric grip tooltip display setting.</summary>
public sealed class GriptooltipCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored count falls outside MinCount..MaxCount, so a stored 5 reads back as
    /// 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "GRIPTOOLTIP";

    public override void Start(CommandContext ctx)
    {
        // Reads through ResolveCount, so an out-of-range stored value shows the default in the
        // prompt without changing the settings yet.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"GRIPTOOLTIP (grip tooltip 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            // Blank input after trimming acts like Enter: it only reports the current value and
            // completes.
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("GRIPTOOLTIP: grip tooltip phải là số nguyên từ 0 đến 1.");
            // Continue keeps the command open so the user can type another value after a bad one.
            return CommandResult.Continue;
        }

        ctx.Settings.GriptooltipCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIPTOOLTIP: đã hủy.");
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
        // Only the Finish path sets this flag; ReportCurrent prints it as lastRun but never
        // changes it.
        ctx.Settings.GriptooltipLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Headless run — set count when valid.</summary>
    public static CommandResult RunGriptooltip(CommandContext ctx)
    {
        // Writes the effective value back: an invalid stored 7 resolves to 1, passes validation
        // and is saved through Finish.
        return RunGriptooltip(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunGriptooltip(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GRIPTOOLTIP: grip tooltip phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GriptooltipCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GriptooltipCount))
        {
            settings.GriptooltipCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GriptooltipCount))
        {
            return DefaultCount;
        }

        return settings.GriptooltipCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // Invariant culture is tried first, then the current culture. A number that parses under
        // either must still pass IsValidCount, so "2" parses but the method returns false.
        if (!int.TryParse(
                t,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out count)
            && !int.TryParse(
                t,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        // Both ends are inclusive, so only 0 and 1 pass.
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"GRIPTOOLTIP hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GriptooltipLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"GRIPTOOLTIP = {ResolveCount(settings)}.";
    }
}

/*
 * Keeps a 0 or 1 value in ctx.Settings.SpaceswitchCount, which the prompt describes as switching
 * between model and paper. The default of 1 is used for an out-of-range stored value. Typed
 * integers are checked, stored and passed to Finish, which sets SpaceswitchLastRun, echoes and
 * redraws; RunSpaceswitch follows the same path without a prompt. Enter or blank text only
 * reports, resetting an invalid stored value to 1 on the way. Display uses ResolveCount, which
 * substitutes the default without saving it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class SpaceswitchCommand : CadCommandBase
{
    /// <summary>
    /// The default is the top of the range rather than the bottom, so a stored 5 is shown and reset
    /// as 1, not 0.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "SPACESWITCH";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"SPACESWITCH (chuyen model/paper 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Blank text is treated as Enter: the current value is reported and the command
            // completes.
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("SPACESWITCH: chuyen model/paper phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // TryParseCount has already limited count to 0 or 1, so it is stored without another
        // check.
        ctx.Settings.SpaceswitchCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SPACESWITCH: đã hủy.");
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
        ctx.Settings.SpaceswitchLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Run-command path: validate count, persist into settings, report (no prompt).</summary>
    public static CommandResult RunSpaceswitch(CommandContext ctx)
    {
        // Re-saves the value in effect, setting lastRun to true even when the count does not
        // change.
        return RunSpaceswitch(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunSpaceswitch(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SPACESWITCH: chuyen model/paper phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SpaceswitchCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SpaceswitchCount))
        {
            settings.SpaceswitchCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SpaceswitchCount)
            ? settings.SpaceswitchCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // "2" parses but fails here, leaving count at 2, so count is usable only when the result
        // is true.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Shows only the value in effect, so a stored -3 prints as count=1.
        return $"SPACESWITCH hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SpaceswitchLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"SPACESWITCH = {ResolveCount(settings)}.";
    }
}

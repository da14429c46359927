/*
 * Handles one integer setting, AppstatusbarstateCount, which is restricted to 0–1 with a default
 * of 1. Start prompts with the resolved value and shows the status line. Enter reports the value,
 * while typed text is parsed, stored and finished by Finish, which sets the last-run flag, prints
 * the value and calls Redraw. Anything outside the range in settings reads as 1 and is written
 * back as 1 by EnsureDefaults.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APPSTATUSBARSTATE — appstatusbarstate 0-1 (mặc định 1).
/// </summary>
public sealed class AppstatusbarstateCommand : CadCommandBase
{
    /// <summary>
    /// Used when the stored value is missing from the valid range.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "APPSTATUSBARSTATE";

    public override void Start(CommandContext ctx)
    {
        // Reads only; an out-of-range stored value stays in settings after Start.
        int n = ResolveCount(ctx.Settings);
        Prompt = $"APPSTATUSBARSTATE (appstatusbarstate 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        // A rejected entry keeps the previous value and returns Continue.
        if (!TryParseCount(t, out int value))
        {
            ctx.Msg("APPSTATUSBARSTATE: appstatusbarstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppstatusbarstateCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("APPSTATUSBARSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes the default before printing, so a stored -1 becomes 1.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Becomes true after every successful store and is never cleared in this class.
        ctx.Settings.AppstatusbarstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAppstatusbarstate(CommandContext ctx)
        => RunAppstatusbarstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAppstatusbarstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("APPSTATUSBARSTATE: appstatusbarstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppstatusbarstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AppstatusbarstateCount))
            settings.AppstatusbarstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AppstatusbarstateCount))
            return DefaultCount;

        return settings.AppstatusbarstateCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();

        // Falls back from invariant to current culture. "+1" is accepted through the allowed
        // leading sign, while text with decimals or group separators fails both attempts.
        if (!int.TryParse(
                t,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out count)
            && !int.TryParse(
                t,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }

        // The parsed number must also pass the 0–1 check; "4" parses but returns false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"APPSTATUSBARSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AppstatusbarstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"APPSTATUSBARSTATE = {ResolveCount(settings)}.";
}

/*
 * Sets GRIPOBJLIMIT, an integer of at least 1, in ctx.Settings and marks the command as run. Typed
 * text goes through TryParseCount and then Finish, while Enter or blank input only reports the
 * status through ReportCurrent. A stored value of 0 or below is treated as DefaultCount (100).
 * ResolveCount substitutes it for display, and EnsureDefaults writes it back before reporting or
 * finishing.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class GripobjlimitCommand : CadCommandBase
{
    public const int DefaultCount = 100;

    public override string Name => "GRIPOBJLIMIT";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"GRIPOBJLIMIT object grip limit <{n.ToString(CultureInfo.InvariantCulture)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // TryParseCount includes the lower-bound check, so "0" and "-5" end up here just like
        // non-numeric text, and the prompt stays open.
        if (!TryParseCount(input, out int n))
        {
            ctx.Msg($"{Name}: giới hạn đối tượng phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripobjlimitCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIPOBJLIMIT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs before the flag and the message, so the echoed value always matches what
    /// is left in the settings.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GripobjlimitLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunGripobjlimit(CommandContext ctx)
        => RunGripobjlimit(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Static entry point that bypasses text parsing; an invalid count keeps the prompt going
    /// without touching the settings.
    /// </summary>
    public static CommandResult RunGripobjlimit(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GRIPOBJLIMIT: giới hạn đối tượng phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripobjlimitCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GripobjlimitCount))
            settings.GripobjlimitCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.GripobjlimitCount) ? settings.GripobjlimitCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // A number larger than int.MaxValue fails both parses, so it is rejected instead of being
        // clamped.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// Only a lower bound exists, so any positive int, however large, is accepted as a limit.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 1;

    public static string FormatStatus(DraftingSettings settings)
        => $"GRIPOBJLIMIT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GripobjlimitLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GRIPOBJLIMIT = {ResolveCount(settings)}.";
}

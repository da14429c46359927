/*
 * Records a GRIPDYNGRP value limited to 0 or 1 in ctx.Settings, plus a flag saying the command has
 * run. Typed input goes through TryParseCount and then Finish, while Enter or blank input goes to
 * ReportCurrent, which only prints the status. These paths and RunGripdyngrp call EnsureDefaults
 * first, so an out-of-range stored value is replaced by DefaultCount before it is shown.
 * ResolveCount applies the same fallback without writing, which lets Start build the prompt's
 * default.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class GripdyngrpCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount must stay within MinCount..MaxCount, because EnsureDefaults and ResolveCount
    /// hand it back without checking it again.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "GRIPDYNGRP";

    public override void Start(CommandContext ctx)
    {
        int c = ResolveCount(ctx.Settings);
        Prompt = $"GRIPDYNGRP (nhóm grip động {MinCount}-{MaxCount}) <{c.ToString(CultureInfo.InvariantCulture)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // TryParseCount already applies the range check, so a false result here covers both
        // non-numeric text and numbers such as 2 or -1.
        if (!TryParseCount(input, out int n))
        {
            ctx.Msg($"{Name}: nhóm grip động phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripdyngrpCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIPDYNGRP: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Sets the last-run flag only after EnsureDefaults has run, then echoes the resolved count and
    /// redraws. For example, a count of 1 is reported as "GRIPDYNGRP = 1."
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GripdyngrpLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunGripdyngrp(CommandContext ctx)
        => RunGripdyngrp(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Validates before writing, so an invalid count leaves the settings untouched and returns
    /// Continue instead of Completed.
    /// </summary>
    public static CommandResult RunGripdyngrp(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg(
                $"GRIPDYNGRP: nhóm grip động phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripdyngrpCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GripdyngrpCount))
            settings.GripdyngrpCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.GripdyngrpCount) ? settings.GripdyngrpCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // Invariant culture is tried first and the current culture second; numbers too large for
        // an int fail both parses and are rejected.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"GRIPDYNGRP hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GripdyngrpLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GRIPDYNGRP = {ResolveCount(settings)}.";
}

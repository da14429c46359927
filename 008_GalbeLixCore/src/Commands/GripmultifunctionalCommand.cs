/*
 * Stores the GRIPMULTIFUNCTIONAL mode (0, 1 or 2) in ctx.Settings and marks the command as run.
 * Input may be a number or ON/OFF. TryParseInput maps ON to 2 and OFF to 0, and OnText rejects
 * anything outside 0–2 before calling Finish. Enter or blank input only reports through
 * ReportCurrent. A stored value outside the set falls back to DefaultCount, either persistently
 * through EnsureDefaults or for display only through ResolveCount.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class GripmultifunctionalCommand : CadCommandBase
{
    public const int DefaultCount = 2;

    public override string Name => "GRIPMULTIFUNCTIONAL";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"GRIPMULTIFUNCTIONAL (0=off, 1=ctrl-cycling, 2=hover menu, ON/OFF) <{n.ToString(CultureInfo.InvariantCulture)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // A parse failure or a number outside the set re-prompts. For example, "3" parses as an
        // integer but fails the set check, so the setting is not changed.
        if (!TryParseInput(input, out int n) || !IsValidCount(n))
        {
            ctx.Msg($"{Name}: dùng 0, 1, 2, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripmultifunctionalCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIPMULTIFUNCTIONAL: đã hủy.");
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
        ctx.Settings.GripmultifunctionalLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunGripmultifunctional(CommandContext ctx)
        => RunGripmultifunctional(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Static entry point that skips text parsing; an invalid count keeps the prompt open and
    /// leaves the stored value as it was.
    /// </summary>
    public static CommandResult RunGripmultifunctional(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GRIPMULTIFUNCTIONAL: dùng 0, 1, 2, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripmultifunctionalCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GripmultifunctionalCount))
            settings.GripmultifunctionalCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.GripmultifunctionalCount)
            ? settings.GripmultifunctionalCount
            : DefaultCount;

    /// <summary>
    /// Keywords are checked before numbers and case is ignored, so "on" yields 2, the hover-menu
    /// value, not 1.
    /// </summary>
    public static bool TryParseInput(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase))
        {
            count = 2;
            return true;
        }

        // If the invariant parse fails, the current-culture parse overwrites the out value, and
        // the final set check means "5" still returns false.
        return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is 0 or 1 or 2;

    /// <summary>
    /// Maps the three known values to a number-plus-label string; any other value falls through to
    /// the bare number.
    /// </summary>
    public static string FormatCount(int count) => count switch
    {
        0 => "0 (off)",
        1 => "1 (ctrl-cycling)",
        2 => "2 (hover menu)",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// ResolveCount replaces an invalid stored value with the default before formatting. For
    /// example, a stored 7 shows as count=2 (hover menu).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GRIPMULTIFUNCTIONAL hiện tại: count={ResolveCount(settings)} ({FormatCountLabel(ResolveCount(settings))}), " +
           $"lastRun={(settings.GripmultifunctionalLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GRIPMULTIFUNCTIONAL = {ResolveCount(settings)}.";

    private static string FormatCountLabel(int count) => count switch
    {
        0 => "off",
        1 => "ctrl-cycling",
        2 => "hover menu",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };
}

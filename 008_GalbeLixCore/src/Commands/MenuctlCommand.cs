/*
 * Reads and writes MenuctlCount, an integer limited to MinCount..MaxCount (0–1), and sets
 * MenuctlLastRun whenever a value is stored. OnText parses with TryParseCount and either rejects
 * the input with a message and Continue or stores it and calls Finish; Enter only reports.
 * ResolveCount reads the stored value but falls back to DefaultCount when it is out of range.
 * EnsureDefaults, run by both ReportCurrent and Finish, writes that fallback back. The RunMenuctl
 * overloads let other code run the same validate, store and finish path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MENUCTL command — read/write <see cref="DraftingSettings.MenuctlCount"/> (0–1).
/// </summary>
public sealed class MenuctlCommand : CadCommandBase
{
    /// <summary>
    /// The default is 1, so a stored 5 shows as 1 and is rewritten to 1 by the next report or
    /// finish.
    /// </summary>
    public const int DefaultCount = 1;

    public const int MinCount = 0;

    public const int MaxCount = 1;

    public override string Name => "MENUCTL";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"MENUCTL (điều khiển menu {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"MENUCTL: điều khiển menu phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MenuctlCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MENUCTL: đã hủy.");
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
        ctx.Settings.MenuctlLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Storing the resolved value again marks the command as run and repairs an out-of-range stored
    /// count.
    /// </summary>
    public static CommandResult RunMenuctl(CommandContext ctx)
        => RunMenuctl(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMenuctl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"MENUCTL: điều khiển menu phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MenuctlCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MenuctlCount))
            settings.MenuctlCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MenuctlCount))
            return DefaultCount;
        return settings.MenuctlCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var text = input.Trim();
        // A failed call can still leave count holding a parsed out-of-range number, for example 2
        // from "2"; callers use it only when true is returned. NumberStyles.Integer rejects
        // thousands separators and decimals.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"MENUCTL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MenuctlLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MENUCTL = {ResolveCount(settings)}.";
}

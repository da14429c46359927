/*
 * Reads and writes a shortcut-menu duration count, a positive integer kept in the drafting
 * settings together with a last-run flag. Start and the status lines show the resolved value, so a
 * stored value below 1 appears as DefaultCount without being written. Typed text goes through
 * TryParseCount; valid values are stored and Finish sets the flag, prints and redraws. Invalid
 * text keeps the prompt open. ReportCurrent and Finish call EnsureDefaults, which overwrites an
 * invalid stored value.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>SHORTCUTMENUDURATION</c> — persisted count (default 1) for right-click shortcut
/// menu duration (<see cref="DraftingSettings.ShortcutmenudurationCount"/>).
/// Enter with nothing pending reports the current stored value; on command cancel reports a cancellation line.
/// </summary>
public sealed class ShortcutmenudurationCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored count is below 1.
    /// </summary>
    public const int DefaultCount = 1;

    public override string Name => "SHORTCUTMENUDURATION";

    public override void Start(CommandContext ctx)
    {
        // Resolved rather than raw, so a stored 0 is shown as 1.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"SHORTCUTMENUDURATION duration count <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // "0" or "-3" parse as integers but fail the range check, and "abc" fails parsing; both
        // leave the command open.
        if (!TryParseCount(t, out int value))
        {
            ctx.Msg("SHORTCUTMENUDURATION: thời lượng phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.ShortcutmenudurationCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SHORTCUTMENUDURATION: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report or instruction path (no stored value change).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Records SHORTCUTMENUDURATION last-run line after a count change.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ShortcutmenudurationLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Re-applies the current duration and records <c>SHORTCUTMENUDURATION</c>.</summary>
    public static CommandResult RunShortcutmenuduration(CommandContext ctx)
        => RunShortcutmenuduration(ResolveCount(ctx.Settings), ctx);

    /// <summary>Set duration and record <c>SHORTCUTMENUDURATION</c>.</summary>
    public static CommandResult RunShortcutmenuduration(int count, CommandContext ctx)
    {
        // Public callers can pass any integer, so the range is checked again here rather than
        // relying on TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg("SHORTCUTMENUDURATION: thời lượng phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.ShortcutmenudurationCount = count;
        return Finish(ctx);
    }

    /// <summary>Normalizes persisted duration (invalid → <see cref="DefaultCount"/>).</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolveCount, this writes the correction back into settings.
        if (!IsValidCount(settings.ShortcutmenudurationCount))
            settings.ShortcutmenudurationCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ShortcutmenudurationCount))
            return DefaultCount;
        return settings.ShortcutmenudurationCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Invariant culture is tried first, and the current culture only when that fails. Integer
        // style allows a sign and surrounding whitespace.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // A parsed but out-of-range value returns false while count still holds it, for example
        // "0" gives false with count 0.
        return IsValidCount(count);
    }

    /// <summary>
    /// Only a lower bound is enforced, so int.MaxValue is accepted.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 1;

    public static string FormatStatus(DraftingSettings settings) =>
        $"SHORTCUTMENUDURATION hiện tại: count={ResolveCount(settings)}, lastRun=" +
        (settings.ShortcutmenudurationLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SHORTCUTMENUDURATION = {ResolveCount(settings)}.";
}

/*
 * Stores the DWFOSNAP count, 0 or 1, in the drafting settings. Start shows the current value as
 * the prompt default; Enter or blank text only reports it, while valid text is stored and passed
 * to Finish, which sets the last-run flag and redraws. ResolveCount reads an out-of-range stored
 * value as DefaultCount without writing it, whereas EnsureDefaults overwrites it. The report and
 * finish paths call EnsureDefaults first, so what is printed matches what is stored. The
 * RunDwfosnap overloads give callers outside the prompt the same set path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DWFOSNAP command: sets <see cref="DraftingSettings.DwfosnapCount"/> (range 0–1).
/// Reserved for future DWF underlay object snap.
/// </summary>
public sealed class DwfosnapCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DWFOSNAP";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DWFOSNAP (dwfosnap 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text is treated as empty and therefore reports the current value.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Unparseable text and out-of-range numbers get the same message and keep the prompt open.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DWFOSNAP: dwfosnap phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwfosnapCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DWFOSNAP: đã hủy.");
        // The message is printed before the base class does its own cancel handling.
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
        // The flag is set on every successful store and is never cleared here.
        ctx.Settings.DwfosnapLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With no count given, it re-stores the resolved current value, so an invalid stored value
    /// becomes 1 and the last-run flag is set.
    /// </summary>
    public static CommandResult RunDwfosnap(CommandContext ctx) => RunDwfosnap(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDwfosnap(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DWFOSNAP: dwfosnap phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwfosnapCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DwfosnapCount))
            settings.DwfosnapCount = DefaultCount;
    }

    /// <summary>
    /// Has no side effect, unlike EnsureDefaults.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.DwfosnapCount) ? settings.DwfosnapCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant parsing is tried first and current-culture parsing is the fallback; "2" parses
        // but fails the range check, so the method returns false while count still holds 2.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var lastRun = settings.DwfosnapLastRun ? "true" : "false";
        return $"DWFOSNAP hiện tại: count={count}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"DWFOSNAP = {ResolveCount(settings)}.";
}

/*
 * Keeps an integer setting in DraftingSettings.FullopenCount, limited to MinCount..MaxCount (0 or
 * 1). Typed text goes through TryParseCount and is stored. Finish then repairs any invalid value
 * with EnsureDefaults, sets the last-run flag, echoes the value and redraws. Enter or blank text
 * only reports. RunFullopen gives other callers the same storing path for an explicit count, and a
 * no-argument form re-applies the resolved value. Stored values outside the range read as
 * DefaultCount.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FULLOPEN — full-open flag (0 = no, 1 = yes). Stores
/// <see cref="DraftingSettings.FullopenCount"/> (default 1). Persist + echo
/// only.
/// </summary>
public sealed class FullopenCommand : CadCommandBase
{
    /// <summary>
    /// Serves both as the fallback ResolveCount shows for an out-of-range stored count and as the
    /// value EnsureDefaults writes back.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FULLOPEN";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"FULLOPEN (mở đầy đủ 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);
        // Text that is not an integer, or is outside 0..1, leaves the setting unchanged and keeps
        // the prompt open.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("FULLOPEN: mở đầy đủ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FullopenCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FULLOPEN: đã hủy.");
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
        // If Finish is reached with a bad stored count, this writes DefaultCount back, so the
        // stored and echoed values match.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.FullopenLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunFullopen(CommandContext ctx) =>
        RunFullopen(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFullopen(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FULLOPEN: mở đầy đủ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FullopenCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FullopenCount))
            settings.FullopenCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FullopenCount)
            ? settings.FullopenCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Invariant culture is tried first, and the current culture only if that fails. "1" gives
        // 1 and is accepted, "2" parses but fails the range check, and "x" fails both parses.
        if (!int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so exactly two values pass.
    /// </summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"FULLOPEN hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.FullopenLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FULLOPEN = {ResolveCount(settings)}.";
}

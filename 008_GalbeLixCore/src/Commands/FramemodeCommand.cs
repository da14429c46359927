/*
 * Keeps a frame mode count from 0 to 2 in DraftingSettings.FramemodeCount and sets
 * FramemodeLastRun each time a value is recorded. Typed text is parsed by TryParseCount and
 * stored, then Finish repairs the settings with EnsureDefaults, reports the value and redraws. An
 * out-of-range stored count is never shown as it is: ResolveCount falls back to 0 for display, and
 * EnsureDefaults writes 0 back when reporting or finishing.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FRAMEMODE — remembers frame mode count 0–2, last run only.
/// </summary>
public sealed class FramemodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "FRAMEMODE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"FRAMEMODE (frame mode 0-2) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Failed parses and numbers outside 0–2 both end up here and keep the prompt open.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("FRAMEMODE: frame mode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.FramemodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FRAMEMODE: đã hủy.");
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
        ctx.Settings.FramemodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-records the current count; an invalid stored value resolves to 0, so this overload always
    /// completes.
    /// </summary>
    public static CommandResult RunFramemode(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunFramemode(count, ctx);
    }

    /// <summary>
    /// The range is checked here because programmatic callers do not pass through TryParseCount.
    /// </summary>
    public static CommandResult RunFramemode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"FRAMEMODE: frame mode phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.FramemodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FramemodeCount))
            settings.FramemodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.FramemodeCount) ? settings.FramemodeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        // When this returns false, count may still hold a parsed out-of-range number, such as 5
        // for the input '5'.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // Invariant culture is tried first, then the current culture, so a number written in
        // either format is accepted.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        // Nothing in this command sets lastRun back to false, so it stays true after any completed
        // run.
        var last = settings.FramemodeLastRun ? "true" : "false";
        return $"FRAMEMODE hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"FRAMEMODE = {count}.";
    }
}

/*
 * Runs the HANDLES prompt for a whole-number setting limited to 0–1, defaulting to 1 and kept in
 * DraftingSettings.HandlesCount. Start shows the effective value, and typed text is parsed,
 * range-checked and stored. Finish then marks HandlesLastRun, prints the recorded value and
 * redraws. Enter only reports. Status text and the prompt both go through ResolveCount, so an
 * out-of-range stored value is displayed as 1 without being changed.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// HANDLES count prompt.
/// Count-only: inclusive range 0–1, default 1.
/// Records the validated value and the last-run flag in the drafting settings.
/// </summary>
public sealed class HandlesCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "HANDLES";

    public override void Start(CommandContext ctx)
    {
        // With HandlesCount stored as 7, this resolves to 1 and the prompt shows <1>.
        var initial = ResolveCount(ctx.Settings);
        Prompt = $"HANDLES (handles đối tượng 0–1) <{initial}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Empty input reports the current value instead of counting as a failed parse.
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);

        // TryParseCount rejects both non-numbers and numbers outside 0–1. Either case returns
        // Continue rather than Completed, with nothing stored.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("HANDLES: handles đối tượng phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.HandlesCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HANDLES: đã hủy.");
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
        // EnsureDefaults runs before the flag is set, so a stored 7 becomes 1 and the message
        // reports 1.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HandlesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHandles(CommandContext ctx)
    {
        // The resolved count is always valid, so this records the current or default value and
        // sets HandlesLastRun without any input.
        var count = ResolveCount(ctx.Settings);
        return RunHandles(count, ctx);
    }

    public static CommandResult RunHandles(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HANDLES: handles đối tượng phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.HandlesCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HandlesCount))
            settings.HandlesCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HandlesCount))
            return DefaultCount;
        return settings.HandlesCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // The current culture is consulted only when the invariant parse fails. Whitespace and a
        // leading sign are accepted, and "-0" parses as 0.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // Range is checked after parsing, so "3" parses successfully yet the method returns false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"HANDLES hiện tại: count={ResolveCount(settings)}, lastRun={(settings.HandlesLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"HANDLES = {ResolveCount(settings)}.";
}

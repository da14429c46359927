/*
 * Reads or sets ToolbarstateCount, an integer limited to MinCount..MaxCount (0 to 1) with
 * DefaultCount 1. Typed input is parsed by TryParseCount and stored. Finish then fills in the
 * default for an invalid value, sets ToolbarstateLastRun and redraws. Blank input or Enter only
 * reports. RunToolbarstate does the same without a prompt. ResolveCount is the read path, which
 * substitutes the default without saving it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ToolbarstateCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TOOLBARSTATE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // With the limits fixed at 0 and 1, this reads "TOOLBARSTATE (toolbarstate 0-1) <1>:" when
        // nothing valid is stored.
        Prompt = $"TOOLBARSTATE (toolbarstate {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"TOOLBARSTATE: toolbarstate phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ToolbarstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TOOLBARSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes DefaultCount back if the stored count is out of range, so even reporting can
        // change the settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ToolbarstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunToolbarstate(CommandContext ctx) =>
        RunToolbarstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunToolbarstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"TOOLBARSTATE: toolbarstate phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Returns Continue on an out-of-range count, without writing the settings or marking a
            // run.
            return CommandResult.Continue;
        }

        ctx.Settings.ToolbarstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ToolbarstateCount))
            settings.ToolbarstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ToolbarstateCount))
            return DefaultCount;
        return settings.ToolbarstateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "+1" parses to
        // 1 while "1.0" fails. The current culture is tried only after the invariant culture
        // fails.
        var parsed = int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                     || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count);
        if (!parsed)
            return false;

        // "-1" and "2" parse but are rejected here. count keeps the parsed value even when false
        // is returned.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var n = ResolveCount(settings);
        var last = settings.ToolbarstateLastRun ? "true" : "false";
        return $"TOOLBARSTATE hiện tại: count={n}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var n = ResolveCount(settings);
        return $"TOOLBARSTATE = {n}.";
    }
}

/*
 * Holds the XdetailCount setting, limited to 0 or 1 with default 0, plus an XdetailLastRun flag.
 * Input arrives through OnText or through the static RunXdetail overloads; both validate, store
 * the count and call Finish, which sets the flag, reports and redraws. Empty input or Enter goes
 * to ReportCurrent instead, which only repairs an out-of-range stored count and prints the status.
 * ResolveCount reads with a fallback and never writes, while EnsureDefaults writes the default
 * back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class XdetailCommand : CadCommandBase
{
    public override string Name => "XDETAIL";
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        // Uses ResolveCount so the prompt shows the default without changing settings: a stored 5
        // appears as <0>.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"XDETAIL (xref detail {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Blank text behaves like Enter: the current value is reported and the command completes,
        // leaving XdetailLastRun as it was.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"XDETAIL: xref detail phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.XdetailCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Prints the cancel note before the base handling runs.
        ctx.Msg("XDETAIL: đã hủy.");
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
        // Set only here, so the flag records that a value was accepted, not that the status was
        // viewed.
        ctx.Settings.XdetailLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunXdetail(CommandContext ctx) =>
        RunXdetail(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunXdetail(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"XDETAIL: xref detail phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // An invalid explicit count leaves settings untouched and returns Continue.
            return CommandResult.Continue;
        }

        ctx.Settings.XdetailCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.XdetailCount))
            settings.XdetailCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.XdetailCount) ? settings.XdetailCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture first, current culture second; a parsed value outside 0–1, such as 2,
        // still returns false with count left at 2.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"XDETAIL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.XdetailLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"XDETAIL = {ResolveCount(settings)}.";
}

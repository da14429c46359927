/*
 * Handles the XREFSTATE command, which reads, checks and stores an integer from 0 to 1 in
 * DraftingSettings.XrefstateCount. Start shows the resolved value in the prompt. Typed text goes
 * through TryParseCount, and a valid value is stored before Finish sets XrefstateLastRun, prints
 * it and asks for a redraw. Empty input only reports, and the static Run overloads apply the same
 * range check without prompting.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>
/// XREFSTATE nhap-only: xrefstate (not doc); khong persist Drawing.
/// </summary>
public sealed class XrefstateCommand : CadCommandBase
{
    /// <summary>
    /// Default 0. For example, a stored 4 shows as 0 in the prompt and the status, but stays 4
    /// until EnsureDefaults runs.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "XREFSTATE";

    public override void Start(CommandContext ctx)
    {
        int def = ResolveCount(ctx.Settings);
        Prompt = $"XREFSTATE (xrefstate {MinCount}-{MaxCount}) <{def}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter stores no new value. It only replaces an invalid stored value through EnsureDefaults
    /// and prints the status, leaving XrefstateLastRun as it was.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg($"XREFSTATE: xrefstate phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.XrefstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("XREFSTATE: đã hủy.");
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
        ctx.Settings.XrefstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunXrefstate(CommandContext ctx)
        => RunXrefstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunXrefstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"XREFSTATE: xrefstate phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.XrefstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.XrefstateCount))
            settings.XrefstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.XrefstateCount)
            ? settings.XrefstateCount
            : DefaultCount;

    /// <summary>
    /// '0' and '1' pass and 'on' fails to parse. '3' parses but returns false with count left at 3,
    /// so callers must use the return value rather than count.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string maybe = input.Trim();
        if (!int.TryParse(maybe, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(maybe, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"XREFSTATE hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.XrefstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"XREFSTATE = {ResolveCount(settings)}.";
}

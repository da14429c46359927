/*
 * Handles the XREFCTL command, which reads, checks and stores an integer from 0 to 1 in the shared
 * DraftingSettings. Start puts the resolved value in the prompt and prints the status. Typed text
 * goes through TryParseCount, and a valid number is written to XrefctlCount. Finish then sets
 * XrefctlLastRun, prints the recorded value and asks for a redraw. Empty input only reports the
 * status, and the static Run overloads follow the same check, store and finish path without
 * prompting.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>
/// XREFCTL nhap-only: dieu khien xref 0-1; khong persist Drawing.
/// </summary>
public sealed class XrefctlCommand : CadCommandBase
{
    /// <summary>
    /// This default is used whenever the stored count is outside 0–1. For example, a stored -3
    /// reads back as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "XREFCTL";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads, so an invalid stored value shows as the default in the prompt
        // without being rewritten.
        int def = ResolveCount(ctx.Settings);
        Prompt = $"XREFCTL (điều khiển xref {MinCount}–{MaxCount}) <{def}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        // Blank or null input reports the status without storing anything and without setting
        // XrefctlLastRun.
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg($"XREFCTL: điều khiển xref phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.XrefctlCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("XREFCTL: đã hủy.");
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
        ctx.Settings.XrefctlLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunXrefctl(CommandContext ctx)
        => RunXrefctl(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunXrefctl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"XREFCTL: điều khiển xref phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.XrefctlCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.XrefctlCount))
            settings.XrefctlCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.XrefctlCount)
            ? settings.XrefctlCount
            : DefaultCount;

    /// <summary>
    /// Tries the invariant culture first and the current culture second. NumberStyles.Integer
    /// allows only surrounding whitespace and a leading sign, so the second attempt matters only
    /// where the culture's sign symbols differ. '+1' gives 1 and '1.0' fails. '2' parses but fails
    /// the range check, leaving count at 2.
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
        => $"XREFCTL hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.XrefctlLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"XREFCTL = {ResolveCount(settings)}.";
}

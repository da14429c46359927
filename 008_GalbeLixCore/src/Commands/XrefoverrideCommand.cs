/*
 * Handles the XREFOVERRIDE command, which reads, checks and stores an integer from 0 to 1 in
 * DraftingSettings.XrefoverrideCount. Start shows the resolved value in the prompt. Typed text
 * goes through TryParseCount, and a valid value is stored before Finish sets XrefoverrideLastRun,
 * prints it and asks for a redraw. Empty input only reports, and the static Run overloads apply
 * the same range check without prompting.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>
/// XREFOVERRIDE nhap-only: xrefoverride (not doc); khong persist Drawing.
/// </summary>
public sealed class XrefoverrideCommand : CadCommandBase
{
    /// <summary>
    /// ResolveCount returns this default for any stored value outside 0–1. For example, a stored 2
    /// reads back as 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "XREFOVERRIDE";

    public override void Start(CommandContext ctx)
    {
        int def = ResolveCount(ctx.Settings);
        Prompt = $"XREFOVERRIDE (xrefoverride {MinCount}-{MaxCount}) <{def}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // A rejected value returns Continue and leaves the setting unchanged. For example, '-1'
        // parses but fails the range check.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg($"XREFOVERRIDE: xrefoverride phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.XrefoverrideCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("XREFOVERRIDE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs first, so an invalid stored value is written back as 0 rather than only
    /// displayed as 0.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.XrefoverrideLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunXrefoverride(CommandContext ctx)
        => RunXrefoverride(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunXrefoverride(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"XREFOVERRIDE: xrefoverride phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.XrefoverrideCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.XrefoverrideCount))
            settings.XrefoverrideCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.XrefoverrideCount)
            ? settings.XrefoverrideCount
            : DefaultCount;

    /// <summary>
    /// Parses in the invariant culture, then the current culture, then applies the 0–1 range. '1'
    /// passes, while '1.5' and '1,0' fail to parse. An overflowing value such as '99999999999'
    /// fails both parses and leaves count at 0.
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
        => $"XREFOVERRIDE hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.XrefoverrideLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"XREFOVERRIDE = {ResolveCount(settings)}.";
}

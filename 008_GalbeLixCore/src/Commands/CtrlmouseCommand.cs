/*
 * Keeps DraftingSettings.CtrlmouseCount as an integer in the range 0 to 1, with 1 as the default.
 * Typed text goes through TryParseCount, which accepts only in-range integers; the value is then
 * stored and closed by Finish. Finish repairs an invalid stored count, sets CtrlmouseLastRun,
 * prints the value and redraws. ResolveCount reads with a fallback and never writes, while
 * EnsureDefaults writes the fallback back into settings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CTRLMOUSE — bật/tắt chuột+Ctrl trong bản vẽ (0/1).
/// </summary>
public sealed class CtrlmouseCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CTRLMOUSE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt =
            $"CTRLMOUSE (chuột Ctrl {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Rejects both non-numbers and numbers outside the range; "2" parses but fails
        // IsValidCount, so nothing is stored.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("CTRLMOUSE: chuột Ctrl phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CtrlmouseCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CTRLMOUSE: đã hủy.");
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
        ctx.Settings.CtrlmouseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCtrlmouse(CommandContext ctx)
        => RunCtrlmouse(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCtrlmouse(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CTRLMOUSE: chuột Ctrl phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CtrlmouseCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // An out-of-range stored count, such as -3, is overwritten with DefaultCount.
        if (!IsValidCount(settings.CtrlmouseCount))
            settings.CtrlmouseCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CtrlmouseCount))
            return DefaultCount;
        return settings.CtrlmouseCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Tries invariant culture first, then the current culture, so digits with culture-specific
        // signs can still parse. Either way, IsValidCount has the final say.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
        {
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;
        }

        // The out value can be a parsed number outside the range even when this returns false, so
        // callers must check the return value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return
            $"CTRLMOUSE hiện tại: count={count}, lastRun={(settings.CtrlmouseLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"CTRLMOUSE = {ResolveCount(settings)}.";
}

/*
 * Stores the popup-menu display setting as an integer, 0 or 1, in the shared drafting settings,
 * with the same prompt, parse, store and report flow as POLYSIDES. Typed text is parsed as an
 * integer (invariant culture first, then current culture) and range-checked. A valid value is
 * stored, marked as run, reported, and the view is redrawn. Enter only reports. ResolveCount reads
 * an out-of-range stored value as 1, and EnsureDefaults writes 1 back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// POPUPMODE: stores the popup-menu display setting (0 or 1). Default is 1.
/// </summary>
public sealed class PopupmodeCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "POPUPMODE";

    public override void Start(CommandContext ctx)
    {
        // The shown value falls back to 1 when the stored setting is outside 0..1.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"POPUPMODE (hiển thị menu popup 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        // Anything but 0 or 1, such as "2" or "yes", leaves the command waiting with Continue.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("POPUPMODE: hiển thị menu popup phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PopupmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("POPUPMODE: đã hủy.");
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
        // An out-of-range stored value is set to 1 before the setting is marked as run and
        // reported.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PopupmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the resolved value again, so an invalid stored setting becomes 1 and is marked as
    /// run.
    /// </summary>
    public static CommandResult RunPopupmode(CommandContext ctx) =>
        RunPopupmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPopupmode(int count, CommandContext ctx)
    {
        // Returns Continue without touching the settings when count is not 0 or 1.
        if (!IsValidCount(count))
        {
            ctx.Msg("POPUPMODE: hiển thị menu popup phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PopupmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PopupmodeCount))
            settings.PopupmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PopupmodeCount)) return DefaultCount;
        return settings.PopupmodeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        // Either culture accepts only integers here, and IsValidCount then keeps only 0 and 1.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"POPUPMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PopupmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"POPUPMODE = {ResolveCount(settings)}.";
}

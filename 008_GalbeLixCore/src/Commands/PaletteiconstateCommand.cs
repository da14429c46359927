/*
 * Stores the PALETTEICONSTATE setting in DraftingSettings as an integer from 0 to 1, with a flag
 * that records whether a value was set. Typed text goes through TryParseCount, and a value in
 * range is stored and then passed to Finish, which sets the flag, prints the value and redraws. An
 * empty reply only reports the current state. A stored value outside the range is read as
 * DefaultCount, and EnsureDefaults writes that default back before any report or finish.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PALETTEICONSTATE — lưu giá trị trạng thái biểu tượng của Tool Palettes (0–1).</summary>
public sealed class PaletteiconstateCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount replaces a stored value that is out of range. MinCount and MaxCount are
    /// inclusive bounds for IsValidCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PALETTEICONSTATE";

    public override void Start(CommandContext ctx)
    {
        // Reads the resolved value without writing it, so showing the prompt leaves a bad setting
        // as it is; a stored 5, for example, is shown as <1>.
        var hien = ResolveCount(ctx.Settings);
        Prompt = $"PALETTEICONSTATE (paletteiconstate 0-1) <{hien}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // Rejected text returns Continue so the user can type again; the setting is not changed.
        if (!TryParseCount(t, out var n)) { ctx.Msg("PALETTEICONSTATE: paletteiconstate phải là số nguyên từ 0 đến 1."); return CommandResult.Continue; }
        ctx.Settings.PaletteiconstateCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx) { ctx.Msg("PALETTEICONSTATE: đã hủy."); base.OnCancel(ctx); }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Only this path sets lastRun to true; ReportCurrent leaves the flag unchanged.
        ctx.Settings.PaletteiconstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the resolved value again, which turns an out-of-range setting into DefaultCount and
    /// also sets the flag.
    /// </summary>
    public static CommandResult RunPaletteiconstate(CommandContext ctx)
        => RunPaletteiconstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPaletteiconstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count)) { ctx.Msg("PALETTEICONSTATE: paletteiconstate phải là số nguyên từ 0 đến 1."); return CommandResult.Continue; }
        ctx.Settings.PaletteiconstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PaletteiconstateCount)) settings.PaletteiconstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.PaletteiconstateCount) ? settings.PaletteiconstateCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        // Parsing tries the invariant culture first and then the current culture. A number that
        // parses but is out of range, such as 2, leaves count at 2 and still returns false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"PALETTEICONSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PaletteiconstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PALETTEICONSTATE = {ResolveCount(settings)}.";
}

/*
 * Keeps PALETTEOPAQUE, where 0 means transparent and 1 means opaque, as an integer in
 * DraftingSettings beside a last-run flag. Start prompts with the resolved value. Enter or blank
 * text reports the state, and valid text is stored and then handed to Finish, which prints the
 * value and redraws. Every read goes through ResolveCount, so a stored value that is not valid
 * acts as 0 until EnsureDefaults overwrites it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PALETTEOPAQUE — độ đục nền của Tool Palettes (0=trong suốt, 1=đục).</summary>
public sealed class PaletteopaqueCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PALETTEOPAQUE";

    public override void Start(CommandContext ctx)
    {
        var hien = ResolveCount(ctx.Settings);
        Prompt = $"PALETTEOPAQUE (độ đục palette 0=trong suốt 1=đục) <{hien}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Text that is only whitespace trims to empty and is handled like Enter, so it reports the
        // state and does not give the range error.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseCount(t, out var n)) { ctx.Msg("PALETTEOPAQUE: độ đục palette phải là số nguyên từ 0 đến 1."); return CommandResult.Continue; }
        ctx.Settings.PaletteopaqueCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx) { ctx.Msg("PALETTEOPAQUE: đã hủy."); base.OnCancel(ctx); }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // If the stored value is out of range, 7 for example, it is written back as 0;
        // PaletteopaqueLastRun keeps its current value.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PaletteopaqueLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunPaletteopaque(CommandContext ctx)
        => RunPaletteopaque(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Takes a number the caller already has. An out-of-range count gets the same message as bad
    /// typed input and returns Continue without storing anything.
    /// </summary>
    public static CommandResult RunPaletteopaque(int count, CommandContext ctx)
    {
        if (!IsValidCount(count)) { ctx.Msg("PALETTEOPAQUE: độ đục palette phải là số nguyên từ 0 đến 1."); return CommandResult.Continue; }
        ctx.Settings.PaletteopaqueCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PaletteopaqueCount)) settings.PaletteopaqueCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.PaletteopaqueCount) ? settings.PaletteopaqueCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        // If both parses fail, the method returns false and count is 0.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"PALETTEOPAQUE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PaletteopaqueLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PALETTEOPAQUE = {ResolveCount(settings)}.";
}

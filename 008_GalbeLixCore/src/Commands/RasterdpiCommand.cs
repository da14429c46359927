/*
 * Keeps RasterdpiCount on the shared DraftingSettings, an integer from 1 to 4800 that falls back
 * to 300. Start shows the current value in the prompt and prints a status line. OnText parses the
 * reply, stores it and calls Finish, which repairs any out-of-range value, sets RasterdpiLastRun,
 * prints the stored value and redraws. ReportCurrent is reached by Enter or blank text; it repairs
 * and reports without touching the last-run flag. RunRasterdpi lets callers set a value directly
 * through the same range check.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// RASTERDPI — raster DPI budget (v3.6.11). Count 1–4800.
/// </summary>
public sealed class RasterdpiCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored count lies outside MinCount–MaxCount, e.g. a stored 0 reads as 300.
    /// </summary>
    public const int DefaultCount = 300;
    public const int MinCount = 1;
    public const int MaxCount = 4800;

    public override string Name => "RASTERDPI";

    public override void Start(CommandContext ctx)
    {
        var hien = ResolveCount(ctx.Settings);
        Prompt = $"RASTERDPI (độ phân giải DPI raster 1–4800) <{hien}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("RASTERDPI: độ phân giải DPI raster phải là số nguyên từ 1 đến 4800.");
            return CommandResult.Continue;
        }

        ctx.Settings.RasterdpiCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RASTERDPI: đã hủy.");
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
        // Repairing first keeps the printed message and the stored setting on the same value.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.RasterdpiLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunRasterdpi(CommandContext ctx)
        => RunRasterdpi(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunRasterdpi(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("RASTERDPI: độ phân giải DPI raster phải là số nguyên từ 1 đến 4800.");
            return CommandResult.Continue;
        }

        ctx.Settings.RasterdpiCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RasterdpiCount))
            settings.RasterdpiCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RasterdpiCount))
            return DefaultCount;
        return settings.RasterdpiCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        // Invariant culture is tried first, then the current culture; only integers are accepted,
        // so 300.5 fails both.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // Zero parses but fails the range check, so input 0 is rejected with count left at 0.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"RASTERDPI hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RasterdpiLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"RASTERDPI = {ResolveCount(settings)}.";
}

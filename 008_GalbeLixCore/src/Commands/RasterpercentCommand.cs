/*
 * Keeps RasterpercentCount on the shared DraftingSettings, an integer from 0 to 100 with default
 * 20. Typed text is parsed and range-checked by TryParseCount, stored, and handed to Finish, which
 * repairs the setting, sets RasterpercentLastRun, prints the value and redraws. Enter or blank
 * input only reports the current value. ResolveCount and the formatting helpers read an
 * out-of-range setting as 20 without changing it, while EnsureDefaults overwrites it. The static
 * RunRasterpercent overloads reach Finish without the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// RASTERPERCENT — raster RAM share % (v3.6.11). Count 0–100.
/// </summary>
public sealed class RasterpercentCommand : CadCommandBase
{
    /// <summary>
    /// A stored value outside 0–100, e.g. 150, reads as 20 through ResolveCount and is overwritten
    /// with 20 by EnsureDefaults.
    /// </summary>
    public const int DefaultCount = 20;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "RASTERPERCENT";

    public override void Start(CommandContext ctx)
    {
        var hien = ResolveCount(ctx.Settings);
        Prompt = $"RASTERPERCENT (phần trăm bộ nhớ raster 0–100) <{hien}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // A parsing failure and an out-of-range number both land here; nothing is stored, and
        // Continue keeps the command waiting for input.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("RASTERPERCENT: phần trăm bộ nhớ raster phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.RasterpercentCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RASTERPERCENT: đã hủy.");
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
        ctx.Settings.RasterpercentLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Forwards the resolved current value, so an out-of-range setting is applied as 20.
    /// </summary>
    public static CommandResult RunRasterpercent(CommandContext ctx)
        => RunRasterpercent(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunRasterpercent(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("RASTERPERCENT: phần trăm bộ nhớ raster phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.RasterpercentCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RasterpercentCount))
            settings.RasterpercentCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RasterpercentCount))
            return DefaultCount;
        return settings.RasterpercentCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // The bounds are inclusive: 0 and 100 pass, while 101 returns false even though count now
        // holds 101.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Shows the resolved count, so an out-of-range stored value appears here as 20 while the
    /// settings still hold it.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"RASTERPERCENT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RasterpercentLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"RASTERPERCENT = {ResolveCount(settings)}.";
}

/*
 * Handles the FILLMODE prompt, which keeps a fill mode of 0 or 1 in the shared drafting settings
 * and only records it. Typed text must be an integer in that range. An empty entry reports the
 * current state, a bad entry leaves the command open, and a valid one is written before Finish
 * sets the last-run flag, prints the result and redraws. A stored value outside 0 to 1 reads as
 * the default 1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command FILLMODE Of AutoCAD 2026: điều khiển combine/fill pattern cho các đối tượng 2D.
/// Count valid là 0 hoặc 1. Only trạng thái ngữ nghĩa; MIGHT khong ve pattern.
/// </summary>
public sealed class FillmodeCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FILLMODE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // "FILLMODE controls the filling of hatches, traces, and solids. Enter mode <N> :"
        Prompt = $"FILLMODE (chế độ tô đầy 0-1) <{count}>:";
        // Start only reads the settings, and ResolveCount substitutes 1 for an out-of-range stored
        // value without saving it.
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);   // ENTER trống = báo trạng thái

        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("FILLMODE: chế độ tô đầy phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // TryParseCount has already range-checked count, so it is stored without another check.
        ctx.Settings.FillmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FILLMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // "Current FILLMODE setting is <N>" — không ghi vào settings.
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.FillmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunFillmode(CommandContext ctx)
        => RunFillmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFillmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FILLMODE: chế độ tô đầy phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.FillmodeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the default back into the settings, unlike ResolveCount, which only substitutes it
    /// when reading.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FillmodeCount))
            settings.FillmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => settings.FillmodeCount is < MinCount or > MaxCount
            ? DefaultCount
            : settings.FillmodeCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        // The Integer style rejects decimals such as "1.0". An input of "2" parses but fails the
        // range check below, so both are refused.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"FILLMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.FillmodeLastRun ? "true" : "false")}";

    /// <summary>
    /// Shows the resolved mode, so an out-of-range stored value prints as 1.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"FILLMODE = {ResolveCount(settings)}.";
}

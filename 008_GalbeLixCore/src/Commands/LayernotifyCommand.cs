/*
 * Reads and records the LAYERNOTIFY value, a 0..15 bit set (1, 2, 4 and 8, as listed in the
 * prompt) with a default of 15, stored in DraftingSettings.LayernotifyCount. Start prompts with
 * the resolved value. OnText parses and stores, and OnEnter only reports. The static Run overloads
 * record without a prompt. Every accepted value goes through Finish, which resets out-of-range
 * storage to 15, sets LayernotifyLastRun, prints the labelled value and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYERNOTIFY — layer-change notification bitfield. Accepts 0–15 (flags 1/2/4/8).
/// Records into DraftingSettings.LayernotifyCount. Default 15 (all on).
/// </summary>
public sealed class LayernotifyCommand : CadCommandBase
{
    public const int DefaultCount = 15;
    public const int MinCount = 0;
    public const int MaxCount = 15;

    public override string Name => "LAYERNOTIFY";

    public override void Start(CommandContext ctx)
    {
        // Resolution reads without writing, so a stored 20 is shown as 15 while the setting still
        // holds 20.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"LAYERNOTIFY (0–15, bit flags: 1=xref layer added, 2=layer deleted, 4=layer added, 8=layer renamed) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank input takes the report path and returns Completed without setting
        // LayernotifyLastRun.
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // Bits are not checked separately: any integer from 0 to 15 is accepted, and anything else
        // returns Continue with the old value kept.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("LAYERNOTIFY: nhập số nguyên từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayernotifyCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LAYERNOTIFY: đã hủy.");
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
        ctx.Settings.LayernotifyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunLayernotify(CommandContext ctx)
    {
        // Records the already valid resolved value again, which sets LayernotifyLastRun without
        // changing the count.
        return RunLayernotify(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunLayernotify(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LAYERNOTIFY: nhập số nguyên từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayernotifyCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes 15 back when the stored value is outside 0..15.
        if (!IsValidCount(settings.LayernotifyCount))
            settings.LayernotifyCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.LayernotifyCount)
            ? settings.LayernotifyCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var s = input.Trim();
        // The invariant culture is tried first, then the current culture. Surrounding spaces and a
        // sign are allowed, so "+4" yields 4 and "16" parses but returns false.
        if (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Only 0, 1, 2, 3, 4, 7, 8 and 15 get a label, and every other value prints as a bare number.
    /// For example, 6 (flags 2 and 4) prints as "6".
    /// </summary>
    public static string FormatCount(int count) => count switch
    {
        0  => "0 (off)",
        1  => "1 (xref layer added)",
        2  => "2 (layer deleted)",
        3  => "3 (xref added + deleted)",
        4  => "4 (layer added)",
        7  => "7 (xref added + deleted + layer added)",
        8  => "8 (layer renamed)",
        15 => "15 (all flags)",
        _  => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The count appears twice: once as a number and once through FormatCount. A value of 15
    /// therefore reads "count=15 (15 (all flags))".
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LAYERNOTIFY hiện tại: count={ResolveCount(settings)} ({FormatCount(ResolveCount(settings))}), lastRun={(settings.LayernotifyLastRun ? "true" : "false")}";

    /// <summary>
    /// The recorded message uses only the FormatCount form, so a value of 5 prints as "LAYERNOTIFY
    /// = 5.".
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"LAYERNOTIFY = {FormatCount(ResolveCount(settings))}.";
}

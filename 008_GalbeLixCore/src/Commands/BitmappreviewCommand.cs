/*
 * Stores a 0-or-1 switch for bitmap preview in the shared drafting settings and reports it. The
 * prompt parses typed text with TryParseCount. Accepted values are written to BitmappreviewCount,
 * then Finish sets the last-run flag, prints the value and redraws. Rejected text prints the range
 * message and returns Continue. Unlike the other switches in this group, the default here is 1. As
 * a result, any stored value outside 0..1 is read by ResolveCount, and restored by EnsureDefaults,
 * as on.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BITMAPPREVIEW — phần mềm bổ sung: bật/tắt xem trước thumbnail bitmap (0/1).
/// </summary>
public sealed class BitmappreviewCommand : CadCommandBase
{
    /// <summary>
    /// This is the fallback for out-of-range stored values. A stored 5 reads as 1, not 0.
    /// </summary>
    public const int DefaultCount = 1; // 1=on, 0=off
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "BITMAPPREVIEW";

    public override void Start(CommandContext ctx)
    {
        // The prompt uses the resolved value without correcting settings. A stored -1 shows as <1>
        // while the field still holds -1.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"BITMAPPREVIEW (bitmap preview 0-1) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        // Typed text outside 0..1, such as "2", fails here and never reaches the settings
        // assignment.
        if (!TryParseCount(t, out int n))
        {
            ctx.Msg("BITMAPPREVIEW: bitmap preview phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.BitmappreviewCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BITMAPPREVIEW: đã hủy.");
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
        // The last-run flag is set on every successful set, even when the new value equals the old
        // one.
        ctx.Settings.BitmappreviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunBitmappreview(CommandContext ctx)
    {
        // Runs the resolved value back through the int overload. An invalid stored value is
        // thereby replaced by 1, the run is marked, and a redraw follows.
        return RunBitmappreview(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBitmappreview(int count, CommandContext ctx)
    {
        // Guards direct callers of this overload. An invalid count leaves both the switch and the
        // last-run flag unchanged.
        if (!IsValidCount(count))
        {
            ctx.Msg("BITMAPPREVIEW: bitmap preview phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.BitmappreviewCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.BitmappreviewCount))
            settings.BitmappreviewCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.BitmappreviewCount)) return DefaultCount;
        return settings.BitmappreviewCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim();
        // The invariant culture comes first, and the current culture is tried only if that parse
        // fails. NumberStyles.Integer allows surrounding whitespace and a leading sign.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A parsed but out-of-range number still returns false. The out value keeps it, so "9"
        // leaves count at 9.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        // Reports the resolved value, so an invalid stored number appears as 1 in the status line.
        return $"BITMAPPREVIEW hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BitmappreviewLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        return $"BITMAPPREVIEW = {ResolveCount(settings)}.";
    }
}

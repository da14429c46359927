/*
 * Stores an integer size from 1 to 255 in the shared drafting settings and reports it. Typed text
 * is parsed by TryParseCount. An accepted value is written to BgripobjsizeCount, then Finish sets
 * the last-run flag, prints the value and redraws. Rejected text prints the range message and
 * returns Continue. Reads go through ResolveCount, which substitutes DefaultCount for anything out
 * of range. EnsureDefaults writes that default back when ReportCurrent or Finish runs.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BGRIPOBJSIZE — phần mềm bổ sung: nhập kích thước lưới grip của đối tượng động
/// (dynamic block object).
/// Prompt: `BGRIPOBJSIZE (dynamic block grip size 1-255) <number>:` (authoritative).
/// </summary>
public sealed class BgripobjsizeCommand : CadCommandBase
{
    public const int DefaultCount = 8;
    /// <summary>
    /// Zero is outside this range, so a stored or typed 0 is rejected. When stored, it is read back
    /// as DefaultCount, 8.
    /// </summary>
    public const int MinCount = 1;
    public const int MaxCount = 255;

    public override string Name => "BGRIPOBJSIZE";

    public override void Start(CommandContext ctx)
    {
        // The prompt reflects the resolved value, not the raw field, and nothing is corrected in
        // settings at this point.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"BGRIPOBJSIZE (dynamic block grip size 1-255) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        if (!TryParseCount(t, out int n))
        {
            ctx.Msg("BGRIPOBJSIZE: dynamic block grip size phải là số nguyên từ 1 đến 255.");
            return CommandResult.Continue;
        }
        // Assigned without another check because TryParseCount has already confirmed 1..255.
        ctx.Settings.BgripobjsizeCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BGRIPOBJSIZE: đã hủy.");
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
        ctx.Settings.BgripobjsizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunBgripobjsize(CommandContext ctx)
    {
        // Re-applies the resolved size through the int overload. A stored 0 is replaced by 8,
        // BgripobjsizeLastRun is set, and the redraw runs.
        return RunBgripobjsize(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBgripobjsize(int count, CommandContext ctx)
    {
        // This check guards direct callers of this overload. An invalid count returns Continue and
        // leaves both the size and the last-run flag as they were.
        if (!IsValidCount(count))
        {
            ctx.Msg("BGRIPOBJSIZE: dynamic block grip size phải là số nguyên từ 1 đến 255.");
            return CommandResult.Continue;
        }
        ctx.Settings.BgripobjsizeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.BgripobjsizeCount))
            settings.BgripobjsizeCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.BgripobjsizeCount)) return DefaultCount;
        return settings.BgripobjsizeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim();
        // The invariant culture is tried first and the current culture only as a fallback. Leading
        // or trailing spaces and a leading sign are allowed by NumberStyles.Integer.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A parse that succeeds but falls outside the range returns false while count keeps the
        // parsed value. For example, "0" leaves count at 0.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        // Shows the resolved size, so an invalid stored value is reported as 8 even before
        // EnsureDefaults has corrected it.
        return $"BGRIPOBJSIZE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BgripobjsizeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        return $"BGRIPOBJSIZE = {ResolveCount(settings)}.";
    }
}

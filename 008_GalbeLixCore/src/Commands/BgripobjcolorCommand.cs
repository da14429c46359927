/*
 * Stores an integer color value from 0 to 255 in the shared drafting settings and reports it. The
 * prompt's typed text goes through TryParseCount. An accepted value is written to
 * BgripobjcolorCount and finished by Finish, which sets the last-run flag, prints the value and
 * redraws. Rejected text prints the range message and returns Continue. ResolveCount reads any
 * stored value outside the range as DefaultCount. EnsureDefaults, called from ReportCurrent and
 * Finish, writes that default back into settings.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BGRIPOBJCOLOR — phần mềm bổ sung: nhập màu lưới grip của đối tượng động
/// (dynamic block).
/// Prompt: `BGRIPOBJCOLOR (dynamic block grip color 0-255) <number>:` (authoritative).
/// </summary>
public sealed class BgripobjcolorCommand : CadCommandBase
{
    /// <summary>
    /// This default lies inside the 0..255 range, so the fallback never needs another check. A
    /// stored 300 reads as 141.
    /// </summary>
    public const int DefaultCount = 141;
    public const int MinCount = 0;
    public const int MaxCount = 255;

    public override string Name => "BGRIPOBJCOLOR";

    public override void Start(CommandContext ctx)
    {
        // The resolved value is used here without EnsureDefaults, so the prompt can show 141 while
        // settings still hold an invalid number.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"BGRIPOBJCOLOR (dynamic block grip color 0-255) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        if (!TryParseCount(t, out int n))
        {
            ctx.Msg("BGRIPOBJCOLOR: dynamic block grip color phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }
        // This assignment is reached only when TryParseCount returned true, so n is already known
        // to be in 0..255.
        ctx.Settings.BgripobjcolorCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BGRIPOBJCOLOR: đã hủy.");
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
        ctx.Settings.BgripobjcolorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunBgripobjcolor(CommandContext ctx)
    {
        // With no argument, the current resolved value is re-applied through the int overload. A
        // stored -4 becomes 141, BgripobjcolorLastRun is set, and "BGRIPOBJCOLOR = 141." is
        // printed.
        return RunBgripobjcolor(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBgripobjcolor(int count, CommandContext ctx)
    {
        // This guard matters only for outside callers passing their own count. The argument-less
        // path always supplies an in-range value.
        if (!IsValidCount(count))
        {
            ctx.Msg("BGRIPOBJCOLOR: dynamic block grip color phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }
        ctx.Settings.BgripobjcolorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.BgripobjcolorCount))
            settings.BgripobjcolorCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.BgripobjcolorCount)) return DefaultCount;
        return settings.BgripobjcolorCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim();
        // The current culture is consulted only when the invariant parse fails. A value that
        // parses as out of range under the invariant culture is not retried.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // The out value still holds the parsed number when this returns false. For example, "256"
        // leaves count at 256.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        // FormatStatus shows the resolved value rather than the raw field, so an invalid stored
        // value appears as the default.
        return $"BGRIPOBJCOLOR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BgripobjcolorLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        return $"BGRIPOBJCOLOR = {ResolveCount(settings)}.";
    }
}

/*
 * Stores a 0-or-1 switch in the shared drafting settings and echoes it back. Text typed at the
 * prompt is parsed by TryParseCount. A valid number is written to BgcorepublishCount, and Finish
 * marks the run, prints the new value and redraws. Bad input prints an error and returns Continue,
 * leaving the setting unchanged. ResolveCount hides any stored value outside 0..1 behind
 * DefaultCount when reading, and EnsureDefaults writes DefaultCount back whenever ReportCurrent or
 * Finish runs.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BGCOREPUBLISH — phần mềm bổ sung: bật/tắt xuất bản background lõi (Core background
/// publishing): count 0=tắt, 1=bật.
/// Prompt: `BGCOREPUBLISH (xuất bản nền lõi 0-1) <...>:` (authoritative).
/// </summary>
public sealed class BgcorepublishCommand : CadCommandBase
{
    /// <summary>
    /// Both ResolveCount and EnsureDefaults fall back to this value for any stored count outside
    /// MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 0; // 0=disable, 1=enable
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "BGCOREPUBLISH";

    public override void Start(CommandContext ctx)
    {
        // The prompt uses the resolved value, so a stored 5 shows as <0> while the setting itself
        // keeps 5 until ReportCurrent or Finish runs.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"BGCOREPUBLISH (xuất bản nền lõi 0-1) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        if (!TryParseCount(t, out int n))
        {
            ctx.Msg("BGCOREPUBLISH: xuất bản nền lõi phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        // The value can be assigned without another range check because TryParseCount only returns
        // true for 0 or 1.
        ctx.Settings.BgcorepublishCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BGCOREPUBLISH: đã hủy.");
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
        // LastRun is set before the message is printed. FormatRecorded does not show it; only
        // FormatStatus does.
        ctx.Settings.BgcorepublishLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunBgcorepublish(CommandContext ctx)
    {
        // Pushes the resolved value back through the int overload. A stored out-of-range value
        // such as 7 is therefore replaced by 0, and BgcorepublishLastRun becomes true.
        return RunBgcorepublish(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBgcorepublish(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BGCOREPUBLISH: xuất bản nền lõi phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.BgcorepublishCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.BgcorepublishCount))
            settings.BgcorepublishCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.BgcorepublishCount)) return DefaultCount;
        return settings.BgcorepublishCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim();
        // The invariant culture is tried first, and the current culture only if that fails.
        // NumberStyles.Integer accepts surrounding spaces and a leading sign, so "+1" parses as 1.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A number that parses but is out of range, such as 2, still returns false, although count
        // is left holding 2.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        return $"BGCOREPUBLISH hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BgcorepublishLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        return $"BGCOREPUBLISH = {ResolveCount(settings)}.";
    }
}

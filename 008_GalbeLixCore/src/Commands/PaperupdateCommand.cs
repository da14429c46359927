/*
 * Stores the PAPERUPDATE mode, an integer from 0 to 2, in DraftingSettings, together with a flag
 * that records whether a value was set. Text input is parsed and checked against the range, then
 * stored, and Finish sets the flag, prints the value and redraws. Enter only reports the state. If
 * the stored number is out of range, ResolveCount shows DefaultCount 0, and EnsureDefaults writes
 * 0 back before a report or finish.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PAPERUPDATE — chế độ cập nhật khổ giấy (0–2).
/// <para>GalbeLix chỉ lưu giá trị số nguyên 0–2 vào thiết lập.</para></summary>
public sealed class PaperupdateCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "PAPERUPDATE";

    public override void Start(CommandContext ctx)
    {
        // The value in angle brackets is the resolved value, so an invalid stored 9 is shown as
        // <0> but is not saved at this point.
        var hien = ResolveCount(ctx.Settings);
        Prompt = $"PAPERUPDATE (cập nhật khổ giấy 0–2) <{hien}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // Input that is not accepted keeps the command open with Continue. A value of 3 gives this
        // message even though it parses as an integer.
        if (!TryParseCount(t, out var n)) { ctx.Msg("PAPERUPDATE: cập nhật khổ giấy phải là số nguyên từ 0 đến 2."); return CommandResult.Continue; }
        ctx.Settings.PaperupdateCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx) { ctx.Msg("PAPERUPDATE: đã hủy."); base.OnCancel(ctx); }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // ReportCurrent never sets this flag, so true means a value was stored at least once.
        ctx.Settings.PaperupdateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the current resolved value again, which fixes an out-of-range value and sets the
    /// flag.
    /// </summary>
    public static CommandResult RunPaperupdate(CommandContext ctx)
        => RunPaperupdate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPaperupdate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count)) { ctx.Msg("PAPERUPDATE: cập nhật khổ giấy phải là số nguyên từ 0 đến 2."); return CommandResult.Continue; }
        ctx.Settings.PaperupdateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PaperupdateCount)) settings.PaperupdateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.PaperupdateCount) ? settings.PaperupdateCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        // Integer parsing allows whitespace around the number and a leading sign. The current
        // culture is tried only if the invariant parse fails.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// Both ends are inclusive, so 0, 1 and 2 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"PAPERUPDATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PaperupdateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PAPERUPDATE = {ResolveCount(settings)}.";
}

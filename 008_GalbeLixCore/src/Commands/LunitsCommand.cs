/*
 * Implements LUNITS, which keeps an integer from 1 to 5 (default 2) in
 * DraftingSettings.LunitsCount alongside a LunitsLastRun flag. Typed text is trimmed and parsed by
 * TryParseCount, and the value is stored only when it is in range. Finish then normalises the
 * setting, sets the flag, prints the recorded value and redraws. Enter or blank input only
 * reports. RunLunits applies a value from code through the same validation and Finish, and the
 * parameterless overload reapplies the current or default value.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Nhật ký / điều khiển <c>lunits</c> (1–5): định dạng báo cáo đơn vị tuyến tính.
///
/// Phạm vi (P1): chỉ <c>lunits</c> + cờ <em>đã chạy</em> / <em>đã ghi nhận</em>. Không đụng bản in,
/// <c>LTSCALE</c>, <c>LWEIGHT</c>, <c>LWDISPLAY</c>, hay bất kỳ mô hình dash chi tiết.
/// </summary>
public sealed class LunitsCommand : CadCommandBase
{
    /// <summary>
    /// Returned by ResolveCount and written by EnsureDefaults whenever the stored value falls
    /// outside 1..5; for example 0 or 6 both become 2.
    /// </summary>
    public const int DefaultCount = 2;
    public const int MinCount = 1;
    public const int MaxCount = 5;

    public override string Name => "LUNITS";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"LUNITS (định dạng đơn vị tuyến tính 1–5) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Completes without touching LunitsLastRun, so only an accepted value marks the command as
    /// run.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // The out-of-range check lives inside TryParseCount, so "0" and "9" fail exactly like
        // non-numeric text and the prompt stays active.
        if (!TryParseCount(raw, out var parsed))
        {
            ctx.Msg("LUNITS: định dạng đơn vị tuyến tính phải là số nguyên từ 1 đến 5.");
            return CommandResult.Continue;
        }

        ctx.Settings.LunitsCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LUNITS: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo cáo lunits + cờ lastRun hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Hoàn tất và đánh dấu cờ <c>LunitsLastRun</c>.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // The order matters: the value is normalised before the flag is set, so the recorded
        // message and the redraw always see a value in 1..5.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LunitsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy không qua lab: dùng giá trị hiện tại của <c>lunits</c>.</summary>
    public static CommandResult RunLunits(CommandContext ctx) =>
        RunLunits(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// A rejected count returns Continue and leaves both LunitsCount and LunitsLastRun unchanged.
    /// </summary>
    public static CommandResult RunLunits(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LUNITS: định dạng đơn vị tuyến tính phải là số nguyên từ 1 đến 5.");
            return CommandResult.Continue;
        }

        ctx.Settings.LunitsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LunitsCount))
            settings.LunitsCount = DefaultCount;
    }

    /// <summary>
    /// Unlike EnsureDefaults this never writes, so status text can show 2 while the stored field
    /// still holds an invalid number.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LunitsCount))
            return DefaultCount;
        return settings.LunitsCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string raw = input.Trim();
        // If the invariant parse fails, the current culture gets a second attempt; a number that
        // parses but lies outside 1..5 still yields false, even though count then holds the parsed
        // number.
        bool ok = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                  || int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count);
        return ok && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// The count comes from ResolveCount, so an invalid stored value is displayed as the default
    /// rather than the raw number.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LUNITS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LunitsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LUNITS = {ResolveCount(settings)}.";
}

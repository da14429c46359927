/*
 * Implements LTGAPSELECTION, which stores an on/off integer (only 0 or 1, default 1) in
 * DraftingSettings together with a flag recording that the command has been run. Typed input is
 * parsed and range-checked by TryParseCount and stored. Finish then repairs any invalid value,
 * sets the flag, reports and redraws. RunLtgapselection reaches the same Finish path without the
 * prompt. Reading goes through ResolveCount, which never writes, while EnsureDefaults overwrites
 * an out-of-range stored value with the default.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Nhật ký / điều khiển <c>ltgapselection</c> (0–1): bật khi 1.
///
/// Phạm vi (P1): chỉ <c>ltgapselection</c> + cờ <em>đã chạy</em> / <em>đã ghi nhận</em>.
/// Không đụng bản in, <c>LTSCALE</c>, <c>LWEIGHT</c>, <c>LWDISPLAY</c>, hay bất kỳ mô hình dash chi tiết.
/// </summary>
public sealed class LtgapselectionCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used whenever the stored value lies outside MinCount..MaxCount, for example an
    /// uninitialised or corrupted value such as 7.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LTGAPSELECTION";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"LTGAPSELECTION (ltgapselection 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter, and also blank text routed here from OnText, only reports the current state and
    /// completes; it does not set the lastRun flag.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // TryParseCount also rejects out-of-range integers, so "2" gets the same message as "abc"
        // and the command stays open for another try.
        if (!TryParseCount(raw, out var parsed))
        {
            ctx.Msg("LTGAPSELECTION: ltgapselection phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The parsed value is already valid, so the EnsureDefaults call inside Finish leaves it
        // untouched.
        ctx.Settings.LtgapselectionCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LTGAPSELECTION: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo cáo ltgapselection + cờ lastRun hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting can write to settings: a stored 7 is replaced with 1 here before it is
        // printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Hoàn tất và đánh dấu cờ <c>LtgapselectionLastRun</c>.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LtgapselectionLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy không qua lab: dùng giá trị hiện tại của <c>ltgapselection</c>.</summary>
    public static CommandResult RunLtgapselection(CommandContext ctx) =>
        RunLtgapselection(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Validates before writing, so an invalid count such as 3 leaves settings unchanged, prints
    /// the range hint and returns Continue instead of Completed.
    /// </summary>
    public static CommandResult RunLtgapselection(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LTGAPSELECTION: ltgapselection phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LtgapselectionCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LtgapselectionCount))
            settings.LtgapselectionCount = DefaultCount;
    }

    /// <summary>
    /// Read-only counterpart of EnsureDefaults: an out-of-range value is reported as 1 but not
    /// stored.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LtgapselectionCount))
            return DefaultCount;
        return settings.LtgapselectionCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string raw = input.Trim();
        // The invariant culture is tried first and the current culture second;
        // NumberStyles.Integer allows surrounding spaces and a leading sign, so "+1" and "-0" both
        // succeed.
        bool ok = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                  || int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count);
        return ok && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"LTGAPSELECTION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LtgapselectionLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LTGAPSELECTION = {ResolveCount(settings)}.";
}

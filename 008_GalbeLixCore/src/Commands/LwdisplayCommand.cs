/*
 * Implements LWDISPLAY, an on/off integer stored in DraftingSettings.LwdisplayEnabled (default 1).
 * A LwdisplayLastRun flag is set whenever a value is applied. TryParseInput accepts ON/OFF words
 * as well as integers, and IsValidEnabled limits stored values to 0 and 1. Accepted input is
 * written and passed to Finish, which normalises the setting, sets the flag, prints a confirmation
 * and redraws. RunLwdisplay follows the same path from code. Status text reads through
 * ResolveEnabled, so an invalid stored value is shown as on without being changed.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Nhật ký / điều khiển <c>lwdisplay</c> (0–1): bật khi 1, như nút LWT trên thanh trạng thái.
///
/// Phạm vi (P1): <c>lwdisplay</c> + cờ <em>đã chạy</em> / <em>đã ghi nhận</em>.
/// Không đụng bản in, <c>LWEIGHT</c>, <c>LWDEFAULT</c>, <c>LWUNITS</c>.
/// </summary>
public sealed class LwdisplayCommand : CadCommandBase
{
    /// <summary>
    /// Used by both EnsureDefaults and ResolveEnabled whenever the stored value is anything other
    /// than 0 or 1.
    /// </summary>
    public const int DefaultEnabled = 1;

    public override string Name => "LWDISPLAY";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"LWDISPLAY (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // TryParseInput already checks the range, so the second test here is redundant for its
        // current results but keeps the guard local; either failure leaves the setting unchanged
        // and the prompt open.
        if (!TryParseInput(raw, out var parsed) || !IsValidEnabled(parsed))
        {
            ctx.Msg("LWDISPLAY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.LwdisplayEnabled = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LWDISPLAY: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo cáo lwdisplay + cờ lastRun hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Normalises the stored value before printing, so a corrupt value such as 5 is overwritten
        // with 1 by merely reporting.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Hoàn tất và đánh dấu cờ <c>LwdisplayLastRun</c>, rồi vẽ lại màn hình.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LwdisplayLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy không qua lab: dùng giá trị hiện tại của <c>lwdisplay</c>.</summary>
    public static CommandResult RunLwdisplay(CommandContext ctx) =>
        RunLwdisplay(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>
    /// Rejects anything but 0 or 1 before writing, returning Continue so a caller can tell the
    /// value was not applied.
    /// </summary>
    public static CommandResult RunLwdisplay(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("LWDISPLAY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.LwdisplayEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.LwdisplayEnabled))
            settings.LwdisplayEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.LwdisplayEnabled))
            return DefaultEnabled;
        return settings.LwdisplayEnabled;
    }

    /// <summary>Phân tích <c>0</c> / <c>1</c> hoặc <c>ON</c> / <c>OFF</c> (P1); trả về false khi khác.</summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // Word matching ignores case, so "on", "On" and "ON" all give 1, while the digits are
        // compared exactly here.
        if (string.Equals(raw, "ON", StringComparison.OrdinalIgnoreCase) || raw == "1")
        {
            enabled = 1;
            return true;
        }

        if (string.Equals(raw, "OFF", StringComparison.OrdinalIgnoreCase) || raw == "0")
        {
            enabled = 0;
            return true;
        }

        // Catches other integer spellings that still mean 0 or 1, such as " +1" or "01"; a
        // well-formed integer like 2 parses but returns false, with enabled left at 2.
        bool okNum = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                     || int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled);
        return okNum && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled == 0 || enabled == 1;

    /// <summary>
    /// Maps 0 to "0 (off)" and 1 to "1 (on)"; any other value falls back to its plain invariant
    /// digits, for example 5 gives "5".
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// ResolveEnabled is evaluated twice, once for the number and once for the on/off word, and
    /// both reads agree because neither writes.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LWDISPLAY hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.LwdisplayLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LWDISPLAY: đã ghi nhận hiển thị độ dày nét trên màn hình (enabled={ResolveEnabled(settings)}, {(ResolveEnabled(settings) == 1 ? "bật" : "tắt")}) — cùng một cài đặt với nút LWT / không đụng bản in / không đụng LWEIGHT / không đụng LWDEFAULT";
}

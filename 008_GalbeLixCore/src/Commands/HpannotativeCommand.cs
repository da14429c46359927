using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh <c>HPANNOTATIVE</c> — tham số HATCH lưu cục bộ (settings) ("hatch có hỗ trợ annotation"):
/// 0/1 mặc định 0.
/// </summary>
public sealed class HpannotativeCommand : CadCommandBase
{
    /// <summary>
    /// HPANNOTATIVE is a 0/1 flag with default 0; ON and OFF are accepted as aliases.
    /// </summary>
    public override string Name => "HPANNOTATIVE";

    public const int DefaultEnabled = 0;

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"HPANNOTATIVE (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Enter = in giá trị hiện tại.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>0/1/ON/OFF.</summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        // IsValidEnabled is checked again here, although TryParseInput already returns false for
        // numbers other than 0 or 1.
        if (!TryParseInput(t, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("HPANNOTATIVE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpannotativeEnabled = enabled;
        return Finish(ctx);
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPANNOTATIVE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>In giá trị hiện tại mà KHÔNG đổi (Enter).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đánh dấu lastRun + in kết quả + Redraw.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Finish repairs an invalid stored value back to 0 before printing, so the confirmation
        // always shows 0 or 1.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HpannotativeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Thực thi có tham số 0/1 (hoặc ON/OFF đã parse).</summary>
    public static CommandResult RunHpannotative(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        return RunHpannotative(enabled, ctx);
    }

    /// <summary>Thực thi với cờ hatch annotation tường minh 0/1.</summary>
    public static CommandResult RunHpannotative(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("HPANNOTATIVE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpannotativeEnabled = enabled;
        return Finish(ctx);
    }

    /// <summary>Đảm bảo các setting ở giá trị hợp lệ.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpannotativeEnabled))
        {
            settings.HpannotativeEnabled = DefaultEnabled;
        }
    }

    /// <summary>Số hiện tại ∈ {0,1}; giá trị cũ lỗi thì trả mặc định 0.</summary>
    public static int ResolveEnabled(DraftingSettings settings)
    {
        var enabled = settings.HpannotativeEnabled;
        return IsValidEnabled(enabled) ? enabled : DefaultEnabled;
    }

    /// <summary>Phân tích chuỗi người dùng → cờ 0/1 (chấp nhận ON/OFF).</summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // "ON" and "OFF" are matched ignoring case, so "on" and "Off" also work; "1" and "0" are
        // taken as exact strings before the numeric parse.
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1")
        {
            enabled = 1;
            return true;
        }

        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0")
        {
            enabled = 0;
            return true;
        }

        // The numeric fallback accepts forms such as "+1" or "01"; any other integer is rejected
        // by IsValidEnabled.
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return IsValidEnabled(enabled);
        }
        return false;
    }

    /// <summary>HPANNOTATIVE hợp lệ — 0/1.</summary>
    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>Chuỗi hiển thị 0/1 = off/on.</summary>
    public static string FormatEnabled(int enabled) =>
        enabled switch { 0 => "0 (off)", 1 => "1 (on)", _ => enabled.ToString(CultureInfo.InvariantCulture) };

    /// <summary>Dòng trạng thái ghi CommandLine.</summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HPANNOTATIVE hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), " +
        $"lastRun={(settings.HpannotativeLastRun ? "true" : "false")}";

    /// <summary>Câu xác nhận sau khi thực thi/Enter.</summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"HPANNOTATIVE = {ResolveEnabled(settings)}.";
}

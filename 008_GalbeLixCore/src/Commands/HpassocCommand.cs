using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh <c>HPASSOC</c> — tham số HATCH lưu cục bộ (settings) ("hatch có giữ liên kết"):
/// 0/1 mặc định 1 (Associative ON).
/// </summary>
public sealed class HpassocCommand : CadCommandBase
{
    /// <summary>
    /// HPASSOC defaults to 1, unlike HPANNOTATIVE, so an invalid stored value falls back to
    /// associative ON.
    /// </summary>
    public override string Name => "HPASSOC";

    /// <summary>Giá trị mặc định — 1 (Associative ON).</summary>
    public const int DefaultEnabled = 1;

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"HPASSOC (0=off, 1=on, ON/OFF) <{current}>:";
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

        // Bad input leaves HpassocEnabled unchanged and keeps the command open.
        if (!TryParseInput(t, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("HPASSOC: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpassocEnabled = enabled;
        return Finish(ctx);
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPASSOC: đã hủy.");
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
        // EnsureDefaults runs before lastRun is set, so a broken stored value is repaired to 1 and
        // never kept.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HpassocLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Thực thi có tham số 0/1 (hoặc ON/OFF đã parse).</summary>
    public static CommandResult RunHpassoc(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        return RunHpassoc(enabled, ctx);
    }

    /// <summary>Thực thi với cờ associative tường minh 0/1.</summary>
    public static CommandResult RunHpassoc(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("HPASSOC: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpassocEnabled = enabled;
        return Finish(ctx);
    }

    /// <summary>Đảm bảo các setting ở giá trị hợp lệ.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpassocEnabled))
        {
            settings.HpassocEnabled = DefaultEnabled;
        }
    }

    /// <summary>Số hiện tại ∈ {0,1}; giá trị cũ lỗi thì trả mặc định 1.</summary>
    public static int ResolveEnabled(DraftingSettings settings)
    {
        // This read has no side effect; only EnsureDefaults writes the default back.
        var enabled = settings.HpassocEnabled;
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
        // The literal checks come before int.TryParse, so "ON"/"OFF" never reach culture parsing.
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

        // Culture-aware parsing still allows signed or zero-padded forms, but only 0 or 1 are
        // accepted.
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return IsValidEnabled(enabled);
        }
        return false;
    }

    /// <summary>HPASSOC hợp lệ — 0/1.</summary>
    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>Chuỗi hiển thị 0/1 = off/on.</summary>
    public static string FormatEnabled(int enabled) =>
        enabled switch { 0 => "0 (off)", 1 => "1 (on)", _ => enabled.ToString(CultureInfo.InvariantCulture) };

    /// <summary>Dòng trạng thái ghi CommandLine.</summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HPASSOC hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), " +
        $"lastRun={(settings.HpassocLastRun ? "true" : "false")}";

    /// <summary>Câu xác nhận sau khi thực thi/Enter.</summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"HPASSOC: đã ghi nhận associative hatch (enabled={ResolveEnabled(settings)}) — quyết định " +
        "vùng tô mới do HATCH tạo ra có nhớ biên hay không; vùng tô đã tô rồi thì không đổi / " +
        "không đụng ASSOCIATIVE / không đụng BOUNDARY";
}

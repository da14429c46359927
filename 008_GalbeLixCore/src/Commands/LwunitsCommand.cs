using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Nhật ký / điều khiển <c>lwunits</c> (0–1): đơn vị nhãn <c>LWEIGHT</c> và <c>LWDEFAULT</c> (0=inch, 1=mm).
/// <c>lweight</c> / <c>lwdefault</c> <em>giá trị</em> vẫn luôn là mm nội bộ — chỉ <strong>nhãn</strong> đổi.
///
/// Phạm vi (P1): chỉ <c>lwunits</c> + cờ <em>đã chạy</em> / <em>đã ghi nhận</em>. Không đụng bản in,
/// <c>LWEIGHT</c>, <c>LWDEFAULT</c>, <c>LWDISPLAY</c>, hay LTGAPSELECTION dashes.
/// </summary>
public sealed class LwunitsCommand : CadCommandBase
{
    /// <summary>
    /// 0 = inch and 1 = mm; the default is 1 (mm). An invalid stored value is read as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LWUNITS";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"LWUNITS đơn vị độ dày nét 0-1 [0=inch / 1=mm] <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input acts as Enter: it reports and completes without setting
        // LwunitsLastRun.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var parsed))
        {
            ctx.Msg("LWUNITS: đơn vị độ dày nét phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Stored LWEIGHT and LWDEFAULT values are not converted here. Only their label and the
        // units of later typed input change.
        ctx.Settings.LwunitsCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LWUNITS: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo cáo lwunits + cờ lastRun hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Enter can write settings, because an invalid stored value becomes 1 before it is
        // printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Hoàn tất và đánh dấu cờ <c>LwunitsLastRun</c>; ghi nhận lời nhắc ảnh hưởng chỉ <em>hiển thị</em>, không kết cục bản in.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // This covers direct callers; OnText and RunLwunits store only validated values.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LwunitsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy không qua lab: dùng giá trị hiện tại của <c>lwunits</c>.</summary>
    public static CommandResult RunLwunits(CommandContext ctx) =>
        RunLwunits(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunLwunits(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LWUNITS: đơn vị độ dày nét phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LwunitsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LwunitsCount))
            settings.LwunitsCount = DefaultCount;
    }

    /// <summary>
    /// Read-only fallback, so prompts and messages show 1 (mm) when the stored value is out of
    /// range.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LwunitsCount))
            return DefaultCount;
        return settings.LwunitsCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string raw = input.Trim();
        // The invariant culture is tried first, then the current culture. "+1" passes, while "2"
        // parses but fails the range check.
        bool ok = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                  || int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count);
        return ok && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"LWUNITS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LwunitsLastRun ? "true" : "false")}";

    /// <summary>
    /// ResolveCount feeds both the number and UnitLabel, so the printed value and unit label always
    /// match.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"LWUNITS = {ResolveCount(settings)} ({LineweightDisplay.UnitLabel(ResolveCount(settings))}) (LWEIGHT và LWDEFAULT gõ và hiện theo đơn vị này, giá trị vẫn lưu bằng mm).";
}

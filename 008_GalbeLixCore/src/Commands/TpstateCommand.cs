using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TPSTATE — trạng thái TPSTATE trong bản vẽ kỹ thuật.
/// THUẦN UI/annotation: TPSTATE chỉ ghi nhận trạng thái TPSTATE trên
/// <see cref="DraftingSettings.TpstateCount"/> —
/// <b>không sửa entity / layer</b>, không tạo hình học. Count hợp lệ: số
/// nguyên <b>0..1</b> (0 = tắt/mặc định, 1 = bật). Giá trị ngoài khoảng → từ
/// chối, giữ count cũ. Lần chạy được đánh dấu trong
/// <see cref="DraftingSettings.TpstateLastRun"/>; Enter trống chỉ báo giá trị
/// hiện tại.
/// </summary>
public sealed class TpstateCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TPSTATE";

    public override void Start(CommandContext ctx)
    {
        // Invalid stored states show as 0 in the prompt without being written back.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TPSTATE (trạng thái TP 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter thẳng không nhập → hiện tại (không ghi nhận/đổi gì).
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        // Blank text acts as Enter and only reports the current state.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // Anything other than 0 or 1 is rejected and the stored state stays.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("TPSTATE: trạng thái TP phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.TpstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TPSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    // ---------------- Pure helpers ----------------

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also resets an invalid stored state to 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only after a value has been recorded.
        ctx.Settings.TpstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy TPSTATE theo tham số hiện tại trong settings <i>không</i>
    /// đi qua phần tham số dòng lệnh.</summary>
    public static CommandResult RunTpstate(CommandContext ctx)
        => RunTpstate(ResolveCount(ctx.Settings), ctx);

    /// <summary>Chạy TPSTATE theo tham số tường minh (số nguyên 0–1).</summary>
    public static CommandResult RunTpstate(int count, CommandContext ctx)
    {
        // Explicit values outside 0..1 return Continue and change nothing.
        if (!IsValidCount(count))
        {
            ctx.Msg("TPSTATE: trạng thái TP phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.TpstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only values outside 0..1 are replaced with the default.
        if (!IsValidCount(settings.TpstateCount))
            settings.TpstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TpstateCount)) return DefaultCount;
        return settings.TpstateCount;
    }

    /// <summary>Parse token dòng lệnh ra số nguyên 0..1.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Invariant culture is tried first, current culture second.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // "2" parses but fails this check, leaving count at 2 with a false result.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int c = ResolveCount(settings);
        bool lr = settings.TpstateLastRun;
        return $"TPSTATE hiện tại: count={c}, lastRun={(lr ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int c = ResolveCount(settings);
        return $"TPSTATE = {c}.";
    }
}

using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh ARRAYTYPE — chọn kiểu hiển thị tọa độ cursor khi vẽ mảng.
///
/// <para>Giá trị chỉ chấp nhận trong [0,2]; giá trị đã lưu ngoài khoảng được xem như mặc định (0).
/// Kết quả ghi vào cài đặt và đánh dấu lệnh đã chạy.</para>
/// </summary>
public sealed class ArraytypeCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định.</summary>
    public const int DefaultCount = 0;

    /// <summary>Giá trị tối thiểu.</summary>
    public const int MinCount = 0;

    /// <summary>Giá trị tối đa.</summary>
    public const int MaxCount = 2;

    public override string Name => "ARRAYTYPE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ARRAYTYPE (arraytype 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("ARRAYTYPE: arraytype phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        // TryParseCount already enforced the range 0–2, so the stored value is always valid here.
        ctx.Settings.ArraytypeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ARRAYTYPE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Không tham số — báo giá trị hiện tại, không đổi cấu hình.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Sets ArraytypeLastRun only on a real set. Enter only reports the value and leaves the
        // flag unchanged.
        ctx.Settings.ArraytypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Chạy lệnh ARRAYTYPE từ giá trị đã lưu trong cài đặt (giá trị ngoài khoảng được thay bằng mặc định).
    /// </summary>
    public static CommandResult RunArraytype(CommandContext ctx)
        => RunArraytype(ResolveCount(ctx.Settings), ctx);

    /// <summary>Chạy lệnh ARRAYTYPE với giá trị arraytype đã biết (test hook).</summary>
    public static CommandResult RunArraytype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ARRAYTYPE: arraytype phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.ArraytypeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // A stored value outside the range is written back as 0. ResolveCount only reads it as 0
        // and does not write.
        if (!IsValidCount(settings.ArraytypeCount))
            settings.ArraytypeCount = DefaultCount;
    }

    /// <summary>Đọc giá trị arraytype hiện có — out-of-range → giá trị mặc định (0).</summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ArraytypeCount) ? settings.ArraytypeCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Parse giữ nguyên giá trị thô (kể cả ngoài khoảng) — kiểm tra phạm vi làm riêng sau đó.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>Giá trị arraytype hợp lệ khi nằm trong [0,2].</summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"ARRAYTYPE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ArraytypeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"ARRAYTYPE = {ResolveCount(settings)}.";
}

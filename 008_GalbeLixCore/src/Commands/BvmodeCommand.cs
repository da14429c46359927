using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh <c>BVMODE</c>: hiện hoặc lưu <see cref="DraftingSettings.BvmodeCount"/> (0/1, ON/OFF) —
/// quyết định vật bị ẩn có được hiện khi đang soạn khối hay không.
/// </summary>
public sealed class BvmodeCommand : CadCommandBase
{
    /// <summary>Giá trị ban đầu.</summary>
    public const int DefaultCount = 0;

    /// <summary>Giá trị nhỏ nhất.</summary>
    public const int MinCount = 0;

    /// <summary>Giá trị lớn nhất.</summary>
    public const int MaxCount = 1;

    /// <inheritdoc />
    public override string Name => "BVMODE";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so a stored value outside 0–1 shows as 0 here.
        int n = ResolveCount(ctx.Settings);
        Prompt = $"BVMODE (chế độ hiển thị visibility khối 0–1, ON/OFF) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty, and empty input only reports the current value without
        // changing it.
        string t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("BVMODE: dùng 0, 1, ON, hoặc OFF.");
            // An unrecognised entry keeps the command waiting for another answer instead of ending
            // it.
            return CommandResult.Continue;
        }

        ctx.Settings.BvmodeCount = count;
        return Finish(ctx);
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BVMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Chỉ báo lại giá trị hiện tại (trả <see cref="CommandResult.Completed"/>).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Chốt giá trị sau khi người dùng chọn ON/OFF/0/1.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Any accepted value marks that BVMODE has run, even if the value did not change.
        ctx.Settings.BvmodeLastRun = true;
        var phien = ctx.Document.PhienSoanKhoi;
        // Without an open block editing session only the setting is stored; it takes effect
        // through ApVaVe the next time a visibility command applies it.
        if (phien != null)
        {
            phien.HienVatAn = ResolveCount(ctx.Settings) == 1;
            phien.ApHienThi();
        }
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Áp lại giá trị đang lưu.</summary>
    public static CommandResult RunBvmode(CommandContext ctx)
        => RunBvmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đặt và áp giá trị <paramref name="count"/> trực tiếp.</summary>
    public static CommandResult RunBvmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BVMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.BvmodeCount = count;
        return Finish(ctx);
    }

    /// <summary>Đưa giá trị không hợp lệ về mặc định.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // This writes the default back into settings, whereas ResolveCount only substitutes it
        // without storing.
        if (!IsValidCount(settings.BvmodeCount))
            settings.BvmodeCount = DefaultCount;
    }

    /// <summary>Trả về giá trị hiện tại, ép về 0/1.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BvmodeCount))
            return DefaultCount;
        return settings.BvmodeCount;
    }

    /// <summary>Parse 0/1/ON/OFF (không phân biệt hoa thường).</summary>
    public static bool TryParseCount(string input, out int count)
    {
        // count is 0 on every failed parse, so a caller that ignores the result still gets a valid
        // value.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || t.Equals("1", StringComparison.Ordinal))
        {
            count = MaxCount;
            return true;
        }

        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || t.Equals("0", StringComparison.Ordinal))
        {
            count = MinCount;
            return true;
        }

        // Numeric forms like "+1" or "01" are accepted after trying the invariant culture and then
        // the current one; any other number, such as 2, fails range validation.
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return IsValidCount(count);
        }

        return false;
    }

    /// <summary>True nếu <paramref name="count"/> là 0 hoặc 1.</summary>
    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    /// <summary>Thông báo trạng thái hiện tại gọn cho UI.</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"BVMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BvmodeLastRun ? "true" : "false")}";

    /// <summary>Thông báo sau khi ghi thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"BVMODE = {ResolveCount(settings)}.";
}

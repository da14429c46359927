/*
 * Edits the UCSICON bitmask in settings: bit 0x01 turns the icon on and bit 0x02 places it at the
 * origin. The origin keywords set or clear only 0x02, while ON/OFF or 0/1 replace only 0x01. Each
 * change goes through Dat, which stores, reports and redraws. The A, S and P options only print a
 * message and finish without changes.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>UCSICON</c> — bật/tắt hoặc cấu hình hiển thị biểu tượng UCS.
/// Giá trị UCSICON (bitmask): bit 1 = bật, bit 2 = đặt ở gốc.
///   0 = off, 1 = on, 2 = off, ở gốc, 3 = on, ở gốc.
/// </summary>
public sealed class UcsIconCommand : CadCommandBase
{
    public override string Name => "UCSICON";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.UcsIcon;
        // The prompt's default reflects only bit 0x01, so a stored value of 2 shows as OFF.
        var display = (cur & 0x01) != 0 ? "ON" : "OFF";
        Prompt = $"Nhập tùy chọn [ON/OFF/A=mọi khung nhìn/N=không đặt ở gốc/OR=đặt ở gốc/S=chọn được/P=thuộc tính] <{display}>:";
        ctx.Msg($"UCSICON hiện tại: {FormatUcsIcon(cur)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = text.Trim();
        // Blank text finishes the command with the setting unchanged.
        if (string.IsNullOrEmpty(s)) return CommandResult.Completed;

        switch (s.ToUpperInvariant())
        {
            case "OR" or "ORIGIN":
                // Setting or clearing 0x02 keeps the on/off bit: 1 with OR becomes 3, and 3 with N
                // becomes 1.
                return Dat(ctx, ctx.Settings.UcsIcon | 0x02);
            case "NOORIGIN" or "N":
                return Dat(ctx, ctx.Settings.UcsIcon & ~0x02);
            case "ALL" or "A":
                ctx.Msg("UCSICON: chỉ có một khung nhìn mô hình — không có khung nhìn nào khác để áp.");
                return CommandResult.Completed;
            case "SELECTABLE" or "S":
                ctx.Msg("UCSICON: biểu tượng toạ độ chưa chọn được bằng chuột — không đổi gì.");
                return CommandResult.Completed;
            case "PROPERTIES" or "P":
                ctx.Msg("UCSICON: chưa có bảng thuộc tính biểu tượng toạ độ — không đổi gì.");
                return CommandResult.Completed;
            default:
                if (!TryParseInput(s, out var val))
                {
                    ctx.Msg("UCSICON: dùng ON, OFF, A, N, OR, S, P (hoặc 0/1).");
                    return CommandResult.Continue;
                }
                // TryParseInput accepts any integer, so "2" or "3" parse but are refused here. The
                // origin bit changes only through OR and N.
                if (!IsValidUcsIcon(val))
                {
                    ctx.Msg("UCSICON: giá trị phải là 0 hoặc 1.");
                    return CommandResult.Continue;
                }
                // Only the on/off bit is replaced: current 2 with ON gives (2 & ~1) | 1 = 3.
                return Dat(ctx, (ctx.Settings.UcsIcon & ~0x01) | val);
        }
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    private static CommandResult Dat(CommandContext ctx, int ucsIcon)
    {
        ctx.Settings.UcsIcon = ucsIcon;
        ctx.Msg($"UCSICON: {FormatUcsIcon(ucsIcon)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, out int ucsIcon)
    {
        ucsIcon = 0;
        if (input.Length == 0) return false;
        // ON and OFF are matched case-insensitively, and then any invariant or current-culture
        // integer is accepted. Range checking is left to IsValidUcsIcon.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            ucsIcon = 1;
            return true;
        }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            ucsIcon = 0;
            return true;
        }
        if (int.TryParse(input, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out ucsIcon)
            || int.TryParse(input, out ucsIcon))
            return true;
        return false;
    }

    public static bool IsValidUcsIcon(int ucsIcon) => ucsIcon is 0 or 1;

    public static string FormatUcsIcon(int ucsIcon) => ucsIcon switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        2 => "2 (off, ở gốc)",
        3 => "3 (on, ở gốc)",
        _ => ucsIcon.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CETRANSPARENCY</c> system command (AutoCAD parity).
///
/// Mirrors AutoCAD <c>CETRANSPARENCY</c>:
/// <list type="bullet">
///   <item><description>0–90: gán % trong suốt tường minh (0 nét đặc, 90 rất mờ).</description></item>
///   <item><description><c>BYLAYER</c> (-1): entity mới lấy theo độ trong suốt của layer.</description></item>
///   <item><description><c>BYBLOCK</c> (-2): entity mới lấy theo khối; nếu không thuộc khối thì đục.</description></item>
/// </list>
/// Ghi vào <see cref="DraftingSettings.CeTransparency"/>.
/// </summary>
public sealed class CeTransparencyCommand : CadCommandBase
{
    public const string ByLayerName = "BYLAYER";

    public override string Name => "CETRANSPARENCY";

    public override void Start(CommandContext ctx)
    {
        Prompt = "CETRANSPARENCY [BYLAYER / BYBLOCK / 0-90 %]:";
        ctx.Msg("CETRANSPARENCY hiện tại: " + FormatCeTransparency(Current(ctx.Settings)));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // text is not null-guarded here, unlike the other commands in this set.
        var trimmed = text.Trim();
        // Blank input keeps the prompt open instead of ending the command; Enter ends it.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Parsing, the range check and the BYLAYER/BYBLOCK codes -1 and -2 all come from
        // TransparencyDisplay.
        if (!TrySetCeTransparency(trimmed, out var value, out var err))
        {
            // A null error from the parser falls back to this generic message.
            ctx.Msg(err ?? "CETRANSPARENCY: không hợp lệ '" + trimmed + "'. Dùng BYLAYER, BYBLOCK hoặc 0–90 (%).");
            return CommandResult.Continue;
        }

        // These extra messages explain the -1 and -2 codes before the value is written.
        if (value == -1)
            ctx.Msg("CETRANSPARENCY: nét mới sẽ theo độ trong suốt của lớp.");
        else if (value == -2)
            ctx.Msg("CETRANSPARENCY: nét mới sẽ theo độ trong suốt của khối chứa nó (ngoài khối thì đục).");

        // Unlike the other settings commands, this one sets no LastRun flag and does no
        // EnsureDefaults pass.
        ctx.Settings.CeTransparency = value;
        ctx.Msg("CETRANSPARENCY: " + FormatCeTransparency(Current(ctx.Settings)));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Enter kết thúc lệnh.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Trả về độ trong suốt hiện tại (BYLAYER / BYBLOCK / 0–90).</summary>
    public static int Current(DraftingSettings settings) => settings.CeTransparency;

    /// <summary>Hiển thị giá trị, ví dụ <c>ByLayer (-1)</c>, <c>ByBlock (-2)</c> hoặc <c>50%</c>.</summary>
    public static string FormatCeTransparency(int ceTransparency) =>
        TransparencyDisplay.FormatCeTransparency(ceTransparency);

    /// <summary>Parse BYLAYER / BYBLOCK / 0–90; trả về thông báo lỗi khi không hợp lệ.</summary>
    public static bool TrySetCeTransparency(string? input, out int ceTransparency, out string? error) =>
        TransparencyDisplay.TryParseCeTransparency(input, out ceTransparency, out error);
}

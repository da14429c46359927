namespace GalbeLix.Core.Commands;

/// <summary>
/// CLEANSCREENON — bật chế độ màn hình sạch MVP (app-level): ẩn thanh công cụ /
/// dải lệnh / chrome UI; giữ viewport vẽ.
/// </summary>
public sealed class CleanScreenOnCommand : CadCommandBase
{
    public override string Name => "CLEANSCREENON";

    public override void Start(CommandContext ctx)
    {
        Apply(ctx);
        // The command runs entirely in Start and releases itself, so it never waits for input; the
        // null check skips release when no command manager is present.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Đặt cờ bật + thông báo + redraw.</summary>
    public static CommandResult Apply(CommandContext ctx)
    {
        ctx.Settings.CleanScreen = true;
        // The message comes from FormatStatus(true), which CleanScreenOffCommand also uses with
        // false so both texts stay together.
        ctx.Msg(FormatStatus(true));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chuỗi ON / OFF.</summary>
    public static string FormatCleanScreen(bool cleanScreen) => cleanScreen ? "ON" : "OFF";

    /// <summary>Dòng trạng thái ngắn cho dialog / log.</summary>
    public static string FormatStatus(bool cleanScreen) =>
        cleanScreen
            ? "CLEANSCREENON: ON — chế độ màn hình sạch (ẩn thanh công cụ / UI chrome)"
            : "CLEANSCREENOFF: OFF — tắt chế độ màn hình sạch (hiện lại UI chrome)";
}

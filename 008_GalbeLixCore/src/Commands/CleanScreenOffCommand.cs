namespace GalbeLix.Core.Commands;

/// <summary>
/// CLEANSCREENOFF — tắt màn hình sạch MVP: hiện lại dải lệnh / thanh công cụ.
/// </summary>
public sealed class CleanScreenOffCommand : CadCommandBase
{
    public override string Name => "CLEANSCREENOFF";

    public override void Start(CommandContext ctx)
    {
        Apply(ctx);
        // Same as CLEANSCREENON: apply at Start, then release without prompting.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Đặt cờ tắt + thông báo + redraw.</summary>
    public static CommandResult Apply(CommandContext ctx)
    {
        ctx.Settings.CleanScreen = false;
        // The OFF text is shared with CleanScreenOnCommand.FormatStatus so both commands stay
        // consistent.
        ctx.Msg(CleanScreenOnCommand.FormatStatus(false));
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

namespace GalbeLix.Core.Commands;

/// <summary>
/// PROPERTIES (<c>PR</c>) — chỉ in thông báo hướng dẫn mở bảng Properties (Ctrl+1); Enter kết thúc lệnh.
/// </summary>
public sealed class PropertiesCommand : CadCommandBase
{
    /// <inheritdoc />
    public override string Name => "PROPERTIES";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        // Prints a message only; nothing is opened or changed, and pressing Enter ends the
        // command.
        ctx.Msg("PROPERTIES — mở bảng Properties (Ctrl+1).");
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

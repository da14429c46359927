using GalbeLix.Core.Legal;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>NOTICES</c> — xem thông báo bản quyền cho thư viện bên thứ ba. In toàn bộ <see cref="ThirdPartyNotices.Render"/>; chạy xong nhả lệnh.
/// </summary>
public sealed class NoticesCommand : CadCommandBase
{
    public override string Name => "NOTICES";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("NOTICES — thông báo bản quyền bên thứ ba");
        // Normalising CRLF to LF before splitting stops each line from keeping a trailing '\r', so
        // every notice line becomes its own message.
        var lines = ThirdPartyNotices.Render().Replace("\r\n", "\n").Split('\n');
        foreach (var line in lines)
            ctx.Msg(line);
        // NOTICES also ends inside Start and releases itself, with the same null guard as NEW.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

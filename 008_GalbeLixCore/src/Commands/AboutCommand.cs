namespace GalbeLix.Core.Commands;

/// <summary>
/// `ABOUT` — in tên sản phẩm, phiên bản và runtime. Lệnh nhỏ nhưng khách hàng và đội hỗ trợ cần biết đang chạy bản nào,
/// trên runtime nào khi xử lý sự cố.
/// </summary>
public sealed class AboutCommand : CadCommandBase
{
    public override string Name => "ABOUT";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg(Name);
        EchoAbout(ctx);
        // The command ends inside Start. `?.` makes the release a no-op when no command manager is
        // attached.
        ctx.Commands?.ReleaseActive();
    }

    /// <summary>
    /// Enter after the command has ended only completes it.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>In thông tin sản phẩm — dùng trong <see cref="Start"/> và gọi riêng được.</summary>
    public static void EchoAbout(CommandContext ctx)
    {
        ctx.Msg("  ZalleTia " + ProductInfo.Version);
        ctx.Msg("  Runtime: " + ProductInfo.Runtime);
        ctx.Msg("  © ZalleTia — architectural drafting workflow.");
        ctx.Msg("  Thành phần bên thứ ba: gõ NOTICES, hoặc xem THIRD_PARTY_NOTICES.txt");
    }
}

using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REINIT: khởi tạo lại theo cờ (cộng dồn 0–31): 8 = tái tạo màn hình (REGEN), 16 = nạp lại bí danh acad.pgp.
/// Cờ cổng / thiết bị (1, 2, 4) không có phần cứng để khởi tạo. Cờ đã dùng giữ ở <c>LastReinitFlags</c>.
/// </summary>
public sealed class ReinitCommand : CadCommandBase
{
    public override string Name => "REINIT";

    public override void Start(CommandContext ctx)
    {
        ExpectsNumericText = true;
        Prompt = $"Cờ khởi tạo lại (0–31; 8=màn hình, 16=acad.pgp) <{ctx.Settings.LastReinitFlags}>:";
    }

    public override CommandResult OnEnter(CommandContext ctx) => Apply(ctx, ctx.Settings.LastReinitFlags);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var co) || co < 0 || co > 31)
        {
            ctx.Msg("REINIT: cờ phải là số nguyên 0–31.");
            return CommandResult.Continue;
        }
        return Apply(ctx, co);
    }

    public static CommandResult Apply(CommandContext ctx, int co)
    {
        ctx.Settings.LastReinitFlags = co;
        if ((co & 16) != 0 && ctx.Commands is { } engine)
        {
            AcadPgpAliases.Register(engine);
            ctx.Msg("REINIT: đã nạp lại bí danh acad.pgp.");
        }
        if ((co & 8) != 0) RegenCommand.Apply(ctx);
        ctx.Msg($"REINIT: xong (cờ {co}).");
        return CommandResult.Completed;
    }
}

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLAN: nhìn bằng (bỏ xoay quỹ đạo) theo UCS hiện hành (C) hoặc hệ toàn cục (W), rồi vừa khung mọi đối tượng.
/// </summary>
public sealed class PlanCommand : CadCommandBase
{
    public override string Name => "PLAN";

    public override void Start(CommandContext ctx)
    {
        Prompt = "PLAN [C=UCS hiện hành/W=World] <C>:";
    }

    public override CommandResult OnEnter(CommandContext ctx) => Apply(ctx, theoUcs: true);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        switch ((text ?? "").Trim().ToUpperInvariant())
        {
            case "": case "C": case "CURRENT": return Apply(ctx, theoUcs: true);
            case "W": case "WORLD": return Apply(ctx, theoUcs: false);
            default:
                ctx.Msg("PLAN: gõ C hoặc W.");
                return CommandResult.Continue;
        }
    }

    public static CommandResult Apply(CommandContext ctx, bool theoUcs)
    {
        ctx.Camera.History.Remember(ctx.Camera);
        ctx.Camera.ResetOrbit();
        // Trục X của UCS nằm ngang trên màn hình: xoay khung nhìn ngược góc UCS.
        if (theoUcs) ctx.Camera.OrbitYawDeg = -ctx.Document.UcsAngleDeg;
        ZoomCommand.ZoomExtents(ctx);
        ctx.Msg(theoUcs ? "PLAN: nhìn bằng theo UCS hiện hành." : "PLAN: nhìn bằng theo World.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

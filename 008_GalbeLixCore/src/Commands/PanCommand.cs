using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>PAN (P): điểm gốc rồi điểm đích — khung nhìn dời theo véc-tơ gốc→đích (hình chạy theo chuột).</summary>
public class PanCommand : CadCommandBase
{
    protected Vec2? Goc { get; private set; }

    public override string Name => "PAN";

    public override void Start(CommandContext ctx)
    {
        Goc = null;
        Prompt = "PAN — điểm gốc:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (Goc is not { } goc)
        {
            Goc = point;
            RubberBandFrom = point;
            Prompt = "Điểm đích:";
            return CommandResult.Continue;
        }
        return Doi(ctx, point - goc);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Dời khung nhìn để điểm thế giới đi theo <paramref name="doiDoi"/>.</summary>
    public static CommandResult Doi(CommandContext ctx, Vec2 doiDoi)
    {
        ctx.Camera.History.Remember(ctx.Camera);
        ctx.Camera.Target -= doiDoi;
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

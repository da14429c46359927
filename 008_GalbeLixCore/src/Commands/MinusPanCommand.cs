using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>-PAN: dời khung nhìn theo độ dời gõ vào ("dx,dy"), hoặc theo hai điểm như PAN.</summary>
public sealed class MinusPanCommand : CadCommandBase
{
    private Vec2? _goc;

    public override string Name => "-PAN";

    public override void Start(CommandContext ctx)
    {
        _goc = null;
        Prompt = "-PAN — độ dời (dx,dy) hoặc điểm gốc:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (!CoordinateParser.TryParse(text ?? "", _goc, null, out var p))
        {
            ctx.Msg("-PAN: cần toạ độ dx,dy.");
            return CommandResult.Continue;
        }
        return _goc is { } goc ? PanCommand.Doi(ctx, p - goc) : PanCommand.Doi(ctx, p);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_goc is not { } goc)
        {
            _goc = point;
            RubberBandFrom = point;
            Prompt = "Điểm đích:";
            return CommandResult.Continue;
        }
        return PanCommand.Doi(ctx, point - goc);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

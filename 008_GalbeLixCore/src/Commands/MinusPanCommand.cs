using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>-PAN: như PAN, nhưng gõ được độ dời "dx,dy" (hoặc điểm đích sau điểm gốc).</summary>
public sealed class MinusPanCommand : PanCommand
{
    public override string Name => "-PAN";

    public override void Start(CommandContext ctx)
    {
        base.Start(ctx);
        Prompt = "-PAN — độ dời (dx,dy) hoặc điểm gốc:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (!CoordinateParser.TryParse(text ?? "", Goc, null, out var p))
        {
            ctx.Msg("-PAN: cần toạ độ dx,dy.");
            return CommandResult.Continue;
        }
        return Doi(ctx, Goc is { } goc ? p - goc : p);
    }
}

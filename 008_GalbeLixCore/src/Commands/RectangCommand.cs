using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// RECTANG (RECTANGLE): hai góc đối diện → một <see cref="CadPolyline"/> đóng bốn đỉnh, bề rộng nét
/// theo PLINEWID. Góc thứ hai gõ được dạng "@rộng,cao" hoặc "rộng&lt;cao".
/// </summary>
public sealed class RectangCommand : CadCommandBase
{
    private Vec2? _goc1;

    public override string Name => "RECTANG";
    public override bool WantsWidthHeightDynamicInput => _goc1.HasValue;

    public override void Start(CommandContext ctx)
    {
        _goc1 = null;
        RubberBandFrom = null;
        Prompt = "Chỉ góc thứ nhất:";
        ctx.Msg("RECTANG");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_goc1 is not { } a)
        {
            _goc1 = point;
            RubberBandFrom = point;
            Prompt = "Chỉ góc đối diện (hoặc @rộng,cao):";
            return CommandResult.Continue;
        }
        if (Math.Abs(point.X - a.X) < 1e-9 || Math.Abs(point.Y - a.Y) < 1e-9)
        {
            ctx.Msg("RECTANG: hai góc phải khác nhau theo cả X và Y.");
            return CommandResult.Continue;
        }
        ctx.AddNewWithUndo(Build(a, point, PlinewidCommand.ResolveValue(ctx.Settings)), "RECTANG");
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
        => _goc1 is { } a ? new Entity[] { Build(a, cursor, 0) } : Array.Empty<Entity>();

    /// <summary>Hình chữ nhật song song trục, đỉnh ngược chiều kim đồng hồ từ góc dưới trái.</summary>
    public static CadPolyline Build(Vec2 a, Vec2 b, double width)
    {
        double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
        double y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
        return new CadPolyline
        {
            Vertices = [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)],
            Bulges = [0, 0, 0, 0],
            IsClosed = true,
            Width = width,
        };
    }
}

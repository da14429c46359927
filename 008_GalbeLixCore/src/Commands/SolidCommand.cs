/*
 * Collects three or four picked corners and turns them into a CadHatch with the "SOLID" pattern on
 * the document's current layer and level. The fourth point finishes the shape at once. After three
 * points, Enter finishes a triangle, and Enter with fewer points cancels. The finished hatch takes
 * the current color and linetype and is then added through ctx.AddWithUndo.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class SolidCommand : CadCommandBase
{
    /// <summary>
    /// Corner list shared by OnPoint, OnEnter and Finish. Start clears it, so each run begins
    /// empty.
    /// </summary>
    private readonly List<Vec2> _pts = new();

    public override string Name => "SOLID";

    public override void Start(CommandContext ctx)
    {
        _pts.Clear();
        RubberBandFrom = null;
        Prompt = "Chỉ góc thứ nhất (3–4 điểm, Enter sau tam giác):";
        ctx.Msg("SOLID — tô kín tam giác/tứ giác (CadHatch SOLID)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        _pts.Add(point);
        // The rubber band is anchored at the most recent corner.
        RubberBandFrom = point;
        if (_pts.Count >= 4)
        {
            return Finish(ctx);
        }

        Prompt = _pts.Count switch
        {
            1 => "Chỉ góc thứ hai:",
            2 => "Chỉ góc thứ ba (Enter = tam giác):",
            3 => "Chỉ góc thứ tư (Enter = tam giác):",
            _ => Prompt,
        };
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_pts.Count >= 3)
        {
            return Finish(ctx);
        }

        ctx.Msg("SOLID: cần ít nhất 3 điểm.");
        return CommandResult.Cancelled;
    }

    private CommandResult Finish(CommandContext ctx)
    {
        // Repeats the three-point check so Finish also holds when called on its own. OnPoint
        // arrives here only with 4 points and OnEnter only with 3 or more.
        if (_pts.Count < 3)
        {
            ctx.Msg("SOLID: cần ít nhất 3 điểm.");
            return CommandResult.Cancelled;
        }

        var hatch = NewSolid(_pts, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        ColorCommand.ApplyCurrentColor(hatch, ctx);
        LinetypeCommand.ApplyCurrentLinetype(hatch, ctx);
        ctx.AddWithUndo(hatch, "SOLID");
        ctx.Msg($"SOLID — {hatch.Boundary.Count} đỉnh.");
        return CommandResult.Completed;
    }

    /// <summary>Test/use: tạo solid CadHatch từ boundary.</summary>
    public static CadHatch NewSolid(
        IReadOnlyList<Vec2> boundary,
        Guid layerId,
        Guid levelId)
    {
        return new CadHatch
        {
            Boundary = boundary.ToList(),
            Pattern = "SOLID",
            FillOpacity = 255,
            LayerId = layerId,
            LevelId = levelId,
        };
    }
}

using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CENTERMARK</c> draw command.
///
/// Mirrors AutoCAD <c>CENTERMARK</c> for circles/arcs: picking a circle or arc draws a center cross at its
/// center; picking empty space draws one at the picked point using <see cref="FallbackRadiusMm"/>.
/// The cross geometry comes from <see cref="DimCenterCommand.CreateCenterMarkLines"/> and follows
/// <see cref="DraftingSettings.DimCen"/>.
/// </summary>
public sealed class CenterMarkCommand : CadCommandBase
{
    public override string Name => "CENTERMARK";

    /// <summary>Radius used when the pick hits no circle/arc.</summary>
    public const double FallbackRadiusMm = 1000.0;

    public override void Start(CommandContext ctx)
    {
        RubberBandFrom = null;
        Prompt = "Chọn circle/arc hoặc chỉ điểm tâm:";
        ctx.Msg("CENTERMARK — dấu tâm (+) theo DIMCEN (hoặc kích thước mặc định)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance scales with the camera, so 8 times the scale keeps the pick area the
        // same size on screen at any zoom.
        var tolerance = ctx.Camera.Scale * 8.0;
        var picked = SelectionService.PickEntity(ctx.Document, point, tolerance, ctx.Settings, false, false, false);

        // A picked entity that is not a circle or arc falls through to a mark at the clicked
        // point.
        if (picked != null && DimRadiusCommand.TryGetRadiusCurve(picked, out var center, out var radius))
        {
            return ApplyCenterMark(ctx, center, radius, ctx.Settings.DimCen);
        }

        // The fallback radius only feeds the mark size, which depends on DimCen through
        // CreateCenterMarkLines.
        return ApplyCenterMark(ctx, point, FallbackRadiusMm, ctx.Settings.DimCen);
    }

    /// <summary>
    /// Draws the center cross at <paramref name="center"/> from <paramref name="radius"/> and
    /// <paramref name="dimCen"/> (see <see cref="DimCenterCommand.ComputeMarkSize"/>), on the resolved
    /// center-line layer and the document's active level. One undo unit covers all lines.
    /// </summary>
    public static CommandResult ApplyCenterMark(CommandContext ctx, Vec2 center, double radius, double dimCen)
    {
        var layerId = CenterlayerCommand.ResolveCenterLayerId(ctx);
        var levelId = ctx.Document.ActiveLevelId;
        var lines = DimCenterCommand.CreateCenterMarkLines(center, radius, dimCen, layerId, levelId);

        // An empty list means DimCen suppresses the mark; nothing is added and no undo entry is
        // pushed.
        if (lines.Count == 0)
        {
            ctx.Msg("CENTERMARK: DIMCEN = 0, không vẽ dấu tâm.");
            return CommandResult.Completed;
        }

        // The list is copied before the lines are added so undo and redo act on exactly these
        // entities.
        var created = new List<Entity>(lines);
        foreach (var line in lines)
        {
            // The lineweight is applied before AddEntity so the document only ever holds the
            // finished line.
            LweightCommand.ApplyCurrentLineweight(line, ctx);
            ctx.Document.AddEntity(line);
        }

        var markSize = DimCenterCommand.ComputeMarkSize(dimCen);
        // One undo unit covers every line of the cross, so a single undo removes the whole mark.
        ctx.Undo.Push(new LambdaUndo("CENTERMARK",
            undo: () => { ctx.Document.RemoveEntities(created, true); ctx.Redraw(); },
            redo: () => { foreach (var e in created) ctx.Document.AddEntity(e); ctx.Redraw(); }));
        // F0 rounds the coordinates, so a centre at (12.6, 3.4) prints as (13, 3).
        ctx.Msg($"CENTERMARK: dấu tâm tại ({center.X:F0}, {center.Y:F0}), size={markSize:0.###}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

/*
 * Draws a centre mark for a picked circle or arc. Start switches the document's current layer to
 * the centre layer and prompts. OnPoint picks an entity near the click and reads its centre and
 * radius through DimRadiusCommand.TryGetRadiusCurve. ApplyCenterMark then builds lines from DIMCEN
 * with the pure CreateCenterMarkLines, adds them to the document and records them as one undo
 * step. The static helpers can be called without running the command.
 */
using System;
using System.Collections.Generic;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMERIES — DimCenter: chọn circle hoặc arc định nghĩa, vẽ dấu tâm (+) tại tâm trên <c>CENTERLAYER</c>.
/// </summary>
public sealed class DimCenterCommand : CadCommandBase
{
    public override string Name => "DIMCENTER";

    public override void Start(CommandContext ctx)
    {
        RubberBandFrom = null;
        // This sets the document's current layer, so the change lasts after the command ends.
        // ApplyCenterMark resolves the centre layer again on its own, so marks still go there when
        // it is called directly.
        ctx.Document.CurrentLayerId = CenterlayerCommand.ResolveCenterLayerId(ctx);
        Prompt = "Chọn circle hoặc arc:";
        ctx.Msg("DIMCENTER — dấu tâm (+) tại tâm circle/arc");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance grows in proportion to Camera.Scale. For example, a scale of 0.5
        // gives a tolerance of 4.
        double tolerance = ctx.Camera.Scale * 8.0;
        var entity = Drafting.SelectionService.PickEntity(
            ctx.Document,
            point,
            tolerance,
            ctx.Settings,
            false,
            false,
            false);
        // A click that hits nothing keeps the command alive so the user can try again.
        if (entity is null)
            return CommandResult.Continue;

        // A picked entity that is not a circle or arc gets a message, and the command stays open.
        if (!DimRadiusCommand.TryGetRadiusCurve(entity, out Vec2 center, out double radius))
        {
            ctx.Msg("DIMCENTER: chọn circle hoặc arc.");
            return CommandResult.Continue;
        }

        return ApplyCenterMark(ctx, center, radius);
    }

    /// <summary>Kích thước tổng nội bộ mỗi nhánh = <c>2 * |DIMCEN|</c> (AutoCAD DIMCEN).</summary>
    public static double ComputeMarkSize(double dimCen)
        => 2.0 * Math.Abs(dimCen);

    /// <summary>
    /// Sinh dấu + (2 đoạn) từ <c>DIMCEN</c>.
    /// DIMCEN dương → chỉ dấu +; âm → thêm 4 đoạn đường tâm kéo ra ngoài bán kính; 0 → tắt.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<CadLine> CreateCenterMarkLines(
        Vec2 center, double radius, double dimCen, Guid layerId, Guid levelId)
    {
        CadLine Net(Vec2 a, Vec2 b)
            => new CadLine { Start = a, End = b, LayerId = layerId, LevelId = levelId };

        var lines = new System.Collections.Generic.List<CadLine>();
        // A DIMCEN that is NaN, infinite or zero gives an empty list. ApplyCenterMark then reports
        // this and completes without adding entities or pushing an undo entry.
        if (!double.IsFinite(dimCen) || dimCen == 0.0)
            return lines;

        // Each cross arm runs from centre minus |DIMCEN| to centre plus |DIMCEN|. So DIMCEN = -2.5
        // gives arms 5 units long, which matches ComputeMarkSize.
        double half = Math.Abs(dimCen);
        lines.Add(Net(new Vec2(center.X - half, center.Y), new Vec2(center.X + half, center.Y)));
        lines.Add(Net(new Vec2(center.X, center.Y - half), new Vec2(center.X, center.Y + half)));

        // For negative DIMCEN, extension lines run from twice |DIMCEN| out to radius plus
        // |DIMCEN|. This leaves a gap after the cross. For example, DIMCEN = -2.5 with radius 10
        // gives lines from 5 to 12.5 on each side.
        if (dimCen < 0)
        {
            double clear = 2.0 * half;
            double reach = radius + half;
            // Extensions are only drawn when they have positive length. For example, radius 2 with
            // DIMCEN = -2.5 gives a reach of 4.5, which is below the clear distance of 5, so only
            // the cross is drawn.
            if (reach > clear)
            {
                lines.Add(Net(new Vec2(center.X - clear, center.Y), new Vec2(center.X - reach, center.Y)));
                lines.Add(Net(new Vec2(center.X + clear, center.Y), new Vec2(center.X + reach, center.Y)));
                lines.Add(Net(new Vec2(center.X, center.Y - clear), new Vec2(center.X, center.Y - reach)));
                lines.Add(Net(new Vec2(center.X, center.Y + clear), new Vec2(center.X, center.Y + reach)));
            }
        }

        return lines;
    }

    public static CommandResult ApplyCenterMark(CommandContext ctx, Vec2 center, double radius)
        => ApplyCenterMark(ctx, center, radius, ctx.Settings.DimCen);

    public static CommandResult ApplyCenterMark(CommandContext ctx, Vec2 center, double radius, double dimCen)
    {
        Guid layerId = CenterlayerCommand.ResolveCenterLayerId(ctx);
        Guid levelId = ctx.Document.ActiveLevelId;
        var lines = CreateCenterMarkLines(center, radius, dimCen, layerId, levelId);
        if (lines.Count == 0)
        {
            ctx.Msg("DIMCENTER: DIMCEN = 0, không vẽ dấu tâm.");
            return CommandResult.Completed;
        }

        // The undo and redo closures capture this list, so redo re-adds the same line instances
        // that undo removed.
        var created = new System.Collections.Generic.List<Entity>(lines);
        foreach (var line in lines)
        {
            // Lineweight is applied to each line before it enters the document.
            LweightCommand.ApplyCurrentLineweight(line, ctx);
            ctx.Document.AddEntity(line);
        }

        // One undo entry covers all lines of the mark, so a single undo removes the whole cross
        // with its extensions.
        ctx.Undo.Push(new Undo.LambdaUndo(
            "DIMCENTER",
            () =>
            {
                ctx.Document.RemoveEntities(created, true);
                ctx.Redraw();
            },
            () =>
            {
                foreach (var e in created)
                    ctx.Document.AddEntity(e);
                ctx.Redraw();
            }));

        // Coordinates in the message are rounded to whole units by F0.
        ctx.Msg($"DIMCENTER: dấu tâm tại ({center.X:F0}, {center.Y:F0}), size={ComputeMarkSize(dimCen):0.###}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

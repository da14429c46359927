/*
 * Places one CadPoint at a picked position on the document's current layer and active level, with
 * the current color and linetype, and adds it through the undo-aware path. A single pick completes
 * the command, and Enter cancels it.
 */
using System;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>POINT — đặt một điểm đơn (đối tượng CadPoint).</summary>
public sealed class PointCommand : CadCommandBase
{
    public override string Name => "POINT";
    public override bool BoTapChonSanKhiBatDau => true;

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chỉ vị trí điểm:";
        // Shows PDMODE and PDSIZE for reference only, with PDSIZE printed to at most four decimal
        // places.
        ctx.Msg($"Kiểu điểm hiện tại: PDMODE={ctx.Settings.PdMode}  PDSIZE={ctx.Settings.PdSize:0.####}");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        ApplyPoint(ctx, point, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    public static void ApplyPoint(CommandContext ctx, Vec2 position, Guid layerId, Guid levelId)
    {
        var e = new CadPoint { Position = position, LayerId = layerId, LevelId = levelId };
        ColorCommand.ApplyCurrentColor(e, ctx);
        LinetypeCommand.ApplyCurrentLinetype(e, ctx);
        ctx.AddWithUndo(e, "POINT");
    }
}

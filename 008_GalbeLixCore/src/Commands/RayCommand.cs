/*
 * Takes one base point, then any number of direction points, and turns each direction point into a
 * half-infinite ray from that same base. ApplyRay checks the pair, gives the ray the current
 * layer, level, color and linetype, and adds it with undo. Enter ends the command as Completed if
 * at least one ray was made, otherwise as Cancelled.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>RAY: tia bán vô hạn từ 2 điểm.</summary>
public sealed class RayCommand : CadCommandBase
{
    /// <summary>
    /// Base point shared by every ray in this run; null until the first click.
    /// </summary>
    private Vec2? _first;
    /// <summary>
    /// Count of rays created so far; OnEnter reads it to choose between Completed and Cancelled.
    /// </summary>
    private int _daTao;

    public override bool BoTapChonSanKhiBatDau => true;
    public override string Name => "RAY";

    public override void Start(CommandContext ctx)
    {
        _first = null;
        _daTao = 0;
        RubberBandFrom = null;
        Prompt = "Chỉ điểm gốc tia:";
        ctx.Msg("RAY — tia bán vô hạn (2 điểm)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_first == null)
        {
            _first = point;
            RubberBandFrom = point;
            Prompt = "Chỉ hướng (điểm trên tia):";
            return CommandResult.Continue;
        }

        // _first is not reset here, so each later click makes another ray from the same base.
        var r = ApplyRay(ctx, _first.Value, point, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        if (r != CommandResult.Completed) return r;
        _daTao++;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_daTao > 0) return CommandResult.Completed;
        ctx.Msg(_first == null ? "RAY: cần hai điểm." : "RAY: cần điểm hướng.");
        return CommandResult.Cancelled;
    }

    public static bool TryCreate(Vec2 a, Vec2 b, out CadRay? ray, out string message)
    {
        ray = null;
        message = "";
        // Points closer than 1e-9 give no direction, so no ray is built and the command keeps
        // waiting.
        if (Vec2.Distance(a, b) < 1e-9)
        {
            message = "RAY: hai điểm phải khác nhau.";
            return false;
        }
        ray = CadRay.FromTwoPoints(a, b);
        return true;
    }

    public static CommandResult ApplyRay(CommandContext ctx, Vec2 a, Vec2 b, Guid layerId, Guid levelId)
    {
        if (!TryCreate(a, b, out var ray, out var msg))
        {
            ctx.Msg(msg);
            return CommandResult.Continue;
        }
        // ray is non-null here because TryCreate returned true.
        ray!.LayerId = layerId;
        ray.LevelId = levelId;
        ColorCommand.ApplyCurrentColor(ray, ctx);
        LinetypeCommand.ApplyCurrentLinetype(ray, ctx);
        ctx.AddWithUndo(ray, "RAY");
        ctx.Msg("RAY: đã tạo.");
        return CommandResult.Completed;
    }
}

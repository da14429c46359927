/*
 * Sets the drawing's insertion base point from a picked or typed point and records one undo step
 * that swaps between the old and new value. Enter ends the command without changing the base.
 */
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>BASE: điểm gốc chèn của bản vẽ (<c>Document.InsBase</c>) — chỉ điểm hoặc gõ toạ độ; một bước undo.</summary>
public sealed class BaseCommand : CadCommandBase
{
    public override string Name => "BASE";

    public override void Start(CommandContext ctx)
    {
        var b = ctx.Document.InsBase;
        Prompt = $"Điểm gốc chèn <{b.X:0.####},{b.Y:0.####}>:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) => Apply(ctx, point);

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static CommandResult Apply(CommandContext ctx, Vec2 point)
    {
        var doc = ctx.Document;
        // The old value is captured before the assignment so the undo lambda can restore it. Apply
        // is static, so it can set the base with undo without a command instance.
        var cu = doc.InsBase;
        doc.InsBase = point;
        ctx.Undo.Push(new LambdaUndo("BASE", () => doc.InsBase = cu, () => doc.InsBase = point));
        ctx.Msg($"BASE = {point.X:0.####},{point.Y:0.####}");
        return CommandResult.Completed;
    }
}

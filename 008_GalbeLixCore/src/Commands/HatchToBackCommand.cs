using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// HATCHTOBACK — đưa HATCH/SOLID/tô-Gradient về đầu thứ tự vẽ (nền).
/// Cứ HATCHTOBACK là gom LẠI toàn bộ nhóm (idempotent) — không thêm cờ "phải tắt" nào.
/// Thứ tự và flip Construct dùng chung logic với DRAWORDER
/// (<see cref="DrawOrderCommand.ApplyEntityOrder"/>). Hoàn tác khôi phục chuỗi cũ qua <see cref="LambdaUndo"/>
/// capture trước khi apply.
/// </summary>
public sealed class HatchToBackCommand : CadCommandBase
{
    public override string Name => "HATCHTOBACK";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("HATCHTOBACK — đưa hatch/solid/gradient về nền (draw order)");
        ApplyHatchToBack(ctx);
        ctx.Commands?.ReleaseActive();
    }

    /// <summary>Không có bước pick — Enter khởi động xong ngay.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Mọi <see cref="CadHatch"/> (kể cả solid và gradient) thuộc nhóm nền.</summary>
    public static bool IsHatchLike(Entity entity) => entity is CadHatch;

    /// <summary>
    /// Thứ tự mong muốn <b>mới</b> cho danh sách, tách theo <see cref="IsHatchLike"/> — HATCH/SOLID/Gradient
    /// đứng đầu, mọi entity khác theo sau, mỗi nhóm giữ đúng thứ tự tương đối nguyên trạng.
    /// </summary>
    public static List<Entity> ComputeHatchToBackOrder(IReadOnlyList<Entity> list)
    {
        // Where keeps source order within each group, so relative order is stable; this is what
        // makes repeat runs change nothing.
        var hatch = list.Where(IsHatchLike).ToList();
        var rest = list.Where(e => !IsHatchLike(e)).ToList();

        var after = new List<Entity>(hatch.Count + rest.Count);
        foreach (var e in hatch) after.Add(e);
        foreach (var e in rest) after.Add(e);
        return after;
    }

    /// <summary>Exécute sur le Construct actif ; message ack + <see cref="LambdaUndo"/> si la liste change.</summary>
    public static CommandResult ApplyHatchToBack(CommandContext ctx)
    {
        var construct = ctx.Document.ActiveConstruct;
        if (construct is null)
        {
            ctx.Msg("HATCHTOBACK: không có construct active.");
            return CommandResult.Completed;
        }

        // A snapshot copy: the undo lambda restores this order even after the live list is
        // rearranged.
        var before = construct.Entities.ToList();
        int hatchCount = before.Count(IsHatchLike);
        if (hatchCount == 0)
        {
            ctx.Msg("HATCHTOBACK: 0 hatch/solid/gradient.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        var after = ComputeHatchToBackOrder(before);

        // Idempotent — gom lại mỗi lần thêm HATCH/SOLID/Gradient mới vào nhóm nền, không cần cờ tắt.
        if (DrawOrderCommand.EntityListsEqual(before, after))
        {
            ctx.Msg($"HATCHTOBACK: {hatchCount} hatch/solid/gradient (thứ tự không đổi).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        DrawOrderCommand.ApplyEntityOrder(construct, after);

        // Order is applied before the undo push; both lambdas reuse the same ApplyEntityOrder
        // path, so undo and redo go through the same order logic as the first run.
        ctx.Undo.Push(new LambdaUndo(
            "HATCHTOBACK",
            () => { DrawOrderCommand.ApplyEntityOrder(construct, before); ctx.Redraw(); },
            () => { DrawOrderCommand.ApplyEntityOrder(construct, after);  ctx.Redraw(); }));

        ctx.Msg($"HATCHTOBACK: {hatchCount} hatch/solid/gradient → Back.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

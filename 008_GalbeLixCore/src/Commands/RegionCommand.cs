using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REGION: đổi các vòng kín chọn được (polyline kín, đường tròn) thành region (<see cref="RegionConversion"/>);
/// nguồn bị xóa như DELOBJ. Vật không kín được bỏ qua. Một nhóm undo.
/// </summary>
public sealed class RegionCommand : CadCommandBase
{
    private Vec2? _boxStart;

    public override string Name => "REGION";
    public override bool ChonQuaImpliedSelect => true;

    public override void Start(CommandContext ctx)
    {
        if (ctx.Document.SelectedEntities().Any())
        {
            Apply(ctx, ctx.Document.SelectedEntities().ToList());
            ctx.Commands?.ReleaseActive();
            return;
        }
        ExpectsSelection = true;
        Prompt = "Chọn vòng kín:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        => ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled) return CommandResult.Cancelled;
        return Apply(ctx, ctx.Document.SelectedEntities().ToList());
    }

    public static CommandResult Apply(CommandContext ctx, IReadOnlyList<Entity> nguon)
    {
        var doi = nguon.Select(e => (Vat: e, Vong: RegionConversion.VongKin(e))).Where(x => x.Vong != null).ToList();
        ctx.Document.ClearSelection();
        if (doi.Count == 0)
        {
            ctx.Msg("REGION: không có vòng kín nào — 0 region.");
            return CommandResult.Cancelled;
        }
        ctx.Undo.BeginGroup();
        try
        {
            foreach (var (vat, vong) in doi)
                ctx.AddWithUndo(RegionConversion.NewRegion(vong!, vat), "REGION");
            ctx.RemoveWithUndo(doi.Select(x => x.Vat).ToList(), "REGION");
        }
        finally { ctx.Undo.EndGroup("REGION"); }
        ctx.Msg($"REGION: đã tạo {doi.Count} region" + (nguon.Count > doi.Count ? $", bỏ qua {nguon.Count - doi.Count} vật không kín." : "."));
        return CommandResult.Completed;
    }
}

using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REGION: đổi các vòng kín chọn được (polyline kín, đường tròn) thành region (<see cref="RegionConversion"/>);
/// nguồn bị xóa như DELOBJ. Vật không kín được bỏ qua. Một nhóm undo.
/// </summary>
public sealed class RegionCommand : SelectionActionCommandBase
{
    public override string Name => "REGION";

    protected override string SelectPrompt => "Chọn vòng kín:";

    protected override CommandResult ApDung(CommandContext ctx, IReadOnlyList<Entity> vat) => Apply(ctx, vat);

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

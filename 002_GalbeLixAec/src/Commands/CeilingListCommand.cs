using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using System.Linq;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Lệnh <c>CEILINGLIST</c> — liệt kê các tấm <b>trần</b> đang chọn (không chọn gì thì cả tầng), từng tấm
/// với diện tích, chiều dày, cao độ treo và lỗ mở, kèm tổng diện tích.
/// </summary>
public sealed class CeilingListCommand : CadCommandBase
{
    public override string Name => "CEILINGLIST";

    public override void Start(CommandContext ctx)
    {
        var chon = ctx.Document.SelectedEntities().OfType<AecCeiling>().ToList();
        // An empty selection falls back to every ceiling panel on the active level, and the header
        // says which case applied.
        bool caTang = chon.Count == 0;
        if (caTang)
            chon = ctx.Document.ActiveEntities.OfType<AecCeiling>().ToList();
        if (chon.Count == 0)
        {
            ctx.Msg("CEILINGLIST: tầng này chưa có tấm trần nào.");
            return;
        }

        ctx.Msg($"CEILINGLIST — {chon.Count} tấm trần{(caTang ? " (cả tầng)" : " đang chọn")}:");
        int i = 1;
        foreach (var t in chon)
        {
            // The opening part is added only when the panel has openings, so panels without holes
            // show no "trừ 0 lỗ".
            string lo = t.Openings.Count == 0
                ? ""
                : $", trừ {t.Openings.Count} lỗ {t.OpeningAreaMm2 / 1e6:0.00} m²";
            ctx.Msg($"  T{i++} {t.StyleName}: {t.AreaMm2 / 1e6:0.00} m², tấm dày {t.ThicknessMm:0} mm, {t.DropLabel} mm{lo}.");
        }
        // The total sums AreaMm2, which the opening deduction above suggests is already net;
        // dividing by 1e6 converts mm² to m².
        ctx.Msg($"CEILINGLIST: tổng {chon.Sum(t => t.AreaMm2) / 1e6:0.00} m² trần.");
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

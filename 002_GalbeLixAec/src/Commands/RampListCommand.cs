/*
 * Lists the selected ramps, or every ramp in ActiveEntities when nothing is selected. Each ramp
 * gets one line with its length, width, rise, slope and surface area. A final line gives total
 * length, total surface and the slope range from RampEditCommand.DocLabel. All work happens in
 * Start.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using System.Linq;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Lệnh <c>RAMPLIST</c> — cộng diện tích mặt dốc và chiều dài của ram, từng ram một (kèm tổng).
/// </summary>
public sealed class RampListCommand : CadCommandBase
{
    public override string Name => "RAMPLIST";

    public override void Start(CommandContext ctx)
    {
        var chon = ctx.Document.SelectedEntities().OfType<AecRamp>().ToList();
        bool caTang = chon.Count == 0;
        if (caTang)
            chon = ctx.Document.ActiveEntities.OfType<AecRamp>().ToList();
        if (chon.Count == 0)
        {
            ctx.Msg("RAMPLIST: tầng này chưa có ram dốc nào.");
            return;
        }

        ctx.Msg($"RAMPLIST — {chon.Count} ram dốc{(caTang ? " (cả tầng)" : " đang chọn")}:");
        int i = 1;
        foreach (var r in chon)
        {
            string canhBao = r.ExceedsCarSlopeWarn ? " (dốc hơn mốc ô tô)" : "";
            ctx.Msg($"  R{i++} {r.StyleName}: dài {r.RunLengthMm / 1000:0.00} m, rộng {r.WidthMm:0} mm, " +
                    $"chênh cao {r.RiseMm:+0;-0;0} mm, {r.SlopeLabel}{canhBao}, " +
                    $"mặt dốc {r.SurfaceAreaMm2 / 1e6:0.00} m².");
        }
        // Lengths are divided by 1000 and areas by 1e6, e.g. 6,000,000 mm² prints as "6.00 m²".
        ctx.Msg($"RAMPLIST: tổng {chon.Sum(r => r.RunLengthMm) / 1000:0.00} m đường chạy, " +
                $"{chon.Sum(r => r.SurfaceAreaMm2) / 1e6:0.00} m² mặt dốc, {RampEditCommand.DocLabel(chon)}.");
    }

    /// <summary>
    /// Enter only ends the command, since the listing is already printed.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/*
 * Reports on the air-distribution objects of the active level through two commands that do all
 * their work in Start. Each takes one snapshot list of the active entities and passes that same
 * list to every Tally and Runs call, so every count comes from one consistent set. DUCTLIST prints
 * units with their runs, then runs with no unit, then level totals. DUCTCHECK runs a sequence of
 * independent checks, adding to one counter, and ends with a summary line.
 */
using System;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// <c>DUCTLIST</c> — liệt kê hệ thống gió của tầng. Nếu có dàn được chọn thì
/// chỉ liệt kê hệ của những dàn đó, không thì liệt kê cả tầng.
/// </summary>
public sealed class DuctListCommand : CadCommandBase
{
    public override string Name => "DUCTLIST";

    public override void Start(CommandContext ctx)
    {
        var tatCa = ctx.Document.ActiveEntities.ToList();

        var dan = ctx.Document.SelectedEntities().OfType<AecAcUnit>().ToList();
        // An empty selection, or one holding no units, switches to every unit on the level; the
        // same flag picks the heading wording.
        bool cacDan = dan.Count == 0;
        if (cacDan) dan = tatCa.OfType<AecAcUnit>().ToList();

        var tuyen = tatCa.OfType<AecDuctRun>().ToList();

        // Tested after the fallback, so with a selection this returns early only when the whole
        // level has neither units nor runs.
        if (dan.Count == 0 && tuyen.Count == 0)
        {
            ctx.Msg("DUCTLIST: tầng này chưa có gì thuộc phần gió."
                  + " Đặt dàn bằng ACUNIT, vẽ ống bằng DUCT.");
            return;
        }

        ctx.Msg($"DUCTLIST — {dan.Count} dàn{(cacDan ? " (cả tầng)" : " đang chọn")}, {tuyen.Count} tuyến:");

        foreach (var d in dan.OrderBy(u => u.Tag, StringComparer.OrdinalIgnoreCase))
        {
            var tk = d.Tally(tatCa);
            ctx.Msg("  " + HvacShared.DescribeUnit(d, tk) + ".");

            foreach (var r in d.Runs(tatCa).OrderBy(r => r.Tag, StringComparer.OrdinalIgnoreCase))
                ctx.Msg("      " + HvacShared.Describe(r, r.Tally(tatCa)) + ".");
        }

        // Runs with no unit are listed whether or not units were selected.
        foreach (var r in tuyen.Where(r => r.IsOrphan).OrderBy(r => r.Tag, StringComparer.OrdinalIgnoreCase))
            ctx.Msg($"  (chưa nối dàn) " + HvacShared.Describe(r, r.Tally(tatCa)) + ".");

        // The orphan-terminal count and the supply total come from the whole level, not from the
        // selected units. Negative airflows are clamped to zero, so supply terminals of 300, -50
        // and 200 m³/h total 500. Plan lengths in millimetres are divided by 1000, so 12500 mm
        // prints as 12.5 m.
        int mck = tatCa.OfType<AecAirTerminal>().Count(m => m.IsOrphan);
        double cap = tatCa.OfType<AecAirTerminal>().Where(m => m.Kind == AirTerminalKind.Supply).Sum(m => Math.Max(0, m.AirflowM3H));
        ctx.Msg($"DUCTLIST: tổng miệng gió cấp {cap:0} m³/h, "
              + $"ống dài {tuyen.Sum(r => r.PlanLengthMm) / 1000.0:0.0} m."
              + (mck > 0 ? $" Còn {mck} miệng gió chưa cắm tuyến — chạy DUCTCHECK." : ""));
    }

    /// <summary>
    /// The report is already printed in Start, so Enter only ends the command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/// <summary>
/// <c>DUCTCHECK</c> — rà các lỗi đo được và liệt kê báo trong khung lệnh.
/// </summary>
public sealed class DuctCheckCommand : CadCommandBase
{
    public override string Name => "DUCTCHECK";

    public override void Start(CommandContext ctx)
    {
        var tatCa = ctx.Document.ActiveEntities.ToList();

        var dan = tatCa.OfType<AecAcUnit>().ToList();
        var tuyen = tatCa.OfType<AecDuctRun>().ToList();
        var mck = tatCa.OfType<AecAirTerminal>().ToList();
        var phuKien = tatCa.OfType<AecDuctFitting>().ToList();

        // Stops only when all four lists are empty; one stray fitting is enough to run the checks.
        if (dan.Count == 0 && tuyen.Count == 0 && mck.Count == 0 && phuKien.Count == 0)
        {
            ctx.Msg("DUCTCHECK: tầng này chưa có gì thuộc phần gió.");
            return;
        }

        ctx.Msg($"DUCTCHECK — soát {dan.Count} dàn, {tuyen.Count} tuyến, {mck.Count} miệng gió, {phuKien.Count} phụ kiện.");

        // Orphan, dangling, terminal-neck and fitting findings add one per category however many
        // items they contain. Undersized runs add one per run, and unit findings add one per
        // finding. For example, 3 orphan terminals plus 2 undersized runs give 3.
        int sai = 0;

        // --- Mồ côi ---
        var tuyenMo = tuyen.Where(r => r.IsOrphan).ToList();
        if (tuyenMo.Count > 0)
        {
            sai++;
            ctx.Msg($"  · {tuyenMo.Count} tuyến gió mồ côi (chưa nối vào dàn nào): "
                  + HvacShared.VaiCai(tuyenMo.Select(r => r.Tag)));
        }

        var mckMo = mck.Where(m => m.IsOrphan).ToList();
        if (mckMo.Count > 0)
        {
            sai++;
            ctx.Msg($"  · {mckMo.Count} miệng gió mồ côi (chưa cắm vào tuyến nào): "
                  + HvacShared.VaiCai(mckMo.Select(m => m.Tag)));
        }

        // --- Mối nối trỏ hụt ---
        var troHut = EntityReferenceRegistry.FindDangling(tatCa)
                                            .Where(x => x.Item2 == "tuyến gió→dàn" || x.Item2 == "miệng gió→tuyến gió"
                                                     || x.Item2 == "phụ kiện gió→tuyến vào" || x.Item2 == "phụ kiện gió→tuyến ra"
                                                     || x.Item2 == "phụ kiện gió→tuyến nhánh")
                                            .ToList();
        // Only dangling references with one of the five duct link labels are counted; other
        // dangling links on the level are ignored here.
        if (troHut.Count > 0)
        {
            sai++;
            ctx.Msg($"  · {troHut.Count} mối nối trỏ vào đối tượng không còn tồn tại.");
        }

        // --- Tiết diện thiếu ---
        foreach (var r in tuyen.OrderBy(r => r.Tag, StringComparer.OrdinalIgnoreCase))
        {
            var tk = r.Tally(tatCa);
            if (!tk.Undersized) continue;
            sai++;
            // A blank or whitespace tag is replaced by a placeholder so the message still names
            // the run.
            var tenTuyen = string.IsNullOrWhiteSpace(r.Tag) ? "(chưa đặt nhãn)" : r.Tag;
            // The required area is in m² and is multiplied by 1e6 for mm², so 0.045 m² prints as
            // 45000 mm².
            ctx.Msg($"  · Tuyến {tenTuyen} {r.SizeLabel} tiết diện thiếu: đang tải {tk.CarriedAirflowM3H:0} m³/h ở {tk.VelocityMs:0.0} m/s, "
                  + $"vượt mức đề nghị {tk.RecommendedMaxVelocityMs:0.0} m/s cho {r.RoleLabel}. "
                  + $"Cần ≥ {tk.RequiredAreaM2 * 1e6:0} mm² (≈ Ø{tk.RequiredRoundDiameterMm:0}).");
        }

        // --- Tổng gió vượt khả năng dàn ---
        foreach (var d in dan.OrderBy(u => u.Tag, StringComparer.OrdinalIgnoreCase))
        {
            var tk = d.Tally(tatCa);
            // Only indoor units are flagged for having no run; outdoor condensers stand without
            // one.
            if (d.Kind == AcUnitKind.Indoor && !tk.HasRun)
            {
                sai++;
                ctx.Msg($"  · Dàn {d.PlanLabel} chưa có tuyến gió nào.");
            }

            // The same unit can be counted twice, once for having no run and once here. With 1200
            // m³/h of supply against a 1000 m³/h unit, the surplus printed is 200.
            if (tk.SupplyExceedsUnit)
            {
                sai++;
                ctx.Msg($"  · Dàn {d.PlanLabel}: tổng miệng gió cấp {tk.SupplyAirflowM3H:0} m³/h "
                      + $"vượt lưu lượng dàn {tk.UnitAirflowM3H:0} m³/h "
                      + $"({tk.SupplyAirflowM3H - tk.UnitAirflowM3H:0} m³/h dư).");
            }
        }

        // --- Cổ miệng gió quá nhanh ---
        var mckNhanh = mck.Where(m => m.NeckTooFast).ToList();
        if (mckNhanh.Count > 0)
        {
            sai++;
            ctx.Msg($"  · {mckNhanh.Count} miệng gió có cổ chạy nhanh hơn mức đề nghị {2.5:0.0} m/s: "
                  + HvacShared.VaiCai(mckNhanh.Select(m => $"{m.Tag} {m.NeckVelocityMs:0.0} m/s")));
        }

        // --- Phụ kiện hở ---
        var phuKienHo = phuKien.Where(f => !f.IsFullyConnected).ToList();
        if (phuKienHo.Count > 0)
        {
            sai++;
            // Trim drops the separating space when either the kind label or the tag is empty.
            ctx.Msg($"  · {phuKienHo.Count} phụ kiện chưa nối đủ hai đầu vào tuyến: "
                  + HvacShared.VaiCai(phuKienHo.Select(f => $"{f.KindLabel} {f.Tag}".Trim())));
        }

        // A tee missing its branch is also counted in this separate category, so it can add to the
        // counter here and again in the open-fitting check above.
        var chacHo = phuKien.Where(f => f.Kind == DuctFittingKind.Tee && !f.IsBranchConnected).ToList();
        if (chacHo.Count > 0)
        {
            sai++;
            ctx.Msg($"  · {chacHo.Count} chạc ba chưa nối nhánh rẽ — nhánh đó không vào tuyến nào.");
        }

        // --- Côn mở gấp ---
        var conGap = phuKien.Where(f => f.TaperTooSteep).ToList();
        if (conGap.Count > 0)
        {
            sai++;
            ctx.Msg($"  · {conGap.Count} côn mở gấp hơn mức đề nghị {15.0:0} ° nửa góc — trở lực tăng nhanh.");
        }

        ctx.Msg(sai == 0 ? "DUCTCHECK: không thấy lỗi." : $"DUCTCHECK: {sai} chỗ cần xem lại.");
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

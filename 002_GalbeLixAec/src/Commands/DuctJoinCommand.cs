/*
 * Links selected duct-network objects by writing IDs: air terminals and fittings to one duct run,
 * and duct runs to one AC unit. Start classifies the current selection and either acts on it at
 * once or asks for a run or unit tag. OnText and OnEnter answer that prompt, and an empty answer
 * detaches instead. Both link helpers record each entity's before and after clones inside one undo
 * group, then report the totals from the target's Tally.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// <c>DUCTJOIN</c> — cắm miệng gió và phụ kiện vào tuyến rồi nối các tuyến vào dàn.
///
/// Lệnh đọc những gì đang chọn. Khi tập chọn không cho rõ đích thì hỏi nhãn tuyến/dàn.
/// <b>Enter trống</b> = gỡ khỏi tuyến hoặc gỡ khỏi dàn.
/// </summary>
public sealed class DuctJoinCommand : CadCommandBase
{
    public override string Name => "DUCTJOIN";

    /// <summary>
    /// Which tag is being awaited; Khong means no prompt is open, so text cancels and Enter
    /// completes.
    /// </summary>
    private enum Cho { Khong, TenTuyen, TenDan }
    private Cho _cho = Cho.Khong;

    public override void Start(CommandContext ctx)
    {
        _cho = Cho.Khong;
        // The selection is read once per type; any other selected entity types are ignored.
        var tuyen = ctx.Document.SelectedEntities().OfType<AecDuctRun>().ToList();
        var mieng = ctx.Document.SelectedEntities().OfType<AecAirTerminal>().ToList();
        var phuKien = ctx.Document.SelectedEntities().OfType<AecDuctFitting>().ToList();
        var dan = ctx.Document.SelectedEntities().OfType<AecAcUnit>().ToList();

        // Units alone are not enough to act on, since something has to be attached to them.
        if (tuyen.Count == 0 && mieng.Count == 0 && phuKien.Count == 0)
        {
            ctx.Msg("DUCTJOIN: chưa chọn tuyến, miệng gió hay phụ kiện nào. Chọn trước rồi gọi lại lệnh.");
            return;
        }
        // Several selected units are rejected before any other case, even when the other objects
        // would otherwise be clear.
        if (dan.Count > 1)
        {
            ctx.Msg($"DUCTJOIN: tập chọn có {dan.Count} dàn, không rõ nối vào dàn nào.");
            return;
        }

        // Runs plus one unit means linking the runs to that unit; any terminals or fittings in the
        // same selection are ignored in this case.
        if (dan.Count == 1 && tuyen.Count > 0)
        {
            GanTuyenVaoDan(ctx, tuyen, dan[0]);
            return;
        }
        // Exactly one run plus terminals or fittings means plugging them into that run with no
        // prompt.
        if (tuyen.Count == 1 && (mieng.Count > 0 || phuKien.Count > 0))
        {
            GanVaoTuyen(ctx, mieng, phuKien, tuyen[0]);
            return;
        }
        if (tuyen.Count > 1 && mieng.Count + phuKien.Count > 0)
        {
            ctx.Msg($"DUCTJOIN: tập chọn có {tuyen.Count} tuyến, không rõ cắm vào tuyến nào.");
            return;
        }

        // Tập chọn không nói rõ đích: hỏi nhãn.
        if (mieng.Count > 0 || phuKien.Count > 0)
        {
            _cho = Cho.TenTuyen;
            ExpectsFreeText = true;
            Prompt = "Nhãn tuyến để cắm vào (Enter = gỡ khỏi tuyến):";
        }
        else
        {
            _cho = Cho.TenDan;
            ExpectsFreeText = true;
            Prompt = "Nhãn dàn để nối tuyến (Enter = gỡ khỏi dàn):";
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_cho == Cho.Khong) return CommandResult.Cancelled;
        var t = (text ?? "").Trim();

        // The selection is read again at answer time, so the objects that get linked are those
        // selected when the tag is typed.
        var tuyenChon = ctx.Document.SelectedEntities().OfType<AecDuctRun>().ToList();
        var miengChon = ctx.Document.SelectedEntities().OfType<AecAirTerminal>().ToList();
        var phuKienChon = ctx.Document.SelectedEntities().OfType<AecDuctFitting>().ToList();

        if (_cho == Cho.TenTuyen)
        {
            // An empty tag detaches the selected terminals and fittings from their runs.
            if (t.Length == 0) return GanVaoTuyen(ctx, miengChon, phuKienChon, null);

            var tong = HvacShared.FindRunByTag(ctx, t);
            if (tong == null)
            {
                // For an unknown tag, the step stays open and lists the non-empty tags that exist,
                // or says the drawing has none.
                var that = HvacShared.Runs(ctx).Select(x => x.Tag).Where(x => x.Length > 0).ToList();
                ctx.Msg($"Không có tuyến nhãn \"{t}\"." +
                        (that.Count > 0 ? " Đang có: " + string.Join(", ", that) + "." : " Bản vẽ chưa có tuyến nào."));
                return CommandResult.Continue;
            }
            return GanVaoTuyen(ctx, miengChon, phuKienChon, tong);
        }
        else
        {
            if (t.Length == 0) return GanTuyenVaoDan(ctx, tuyenChon, null);

            var tong = HvacShared.FindUnitByTag(ctx, t);
            if (tong == null)
            {
                var that = HvacShared.Units(ctx).Select(x => x.Tag).Where(x => x.Length > 0).ToList();
                ctx.Msg($"Không có dàn nhãn \"{t}\"." +
                        (that.Count > 0 ? " Đang có: " + string.Join(", ", that) + "." : " Bản vẽ chưa có dàn nào."));
                return CommandResult.Continue;
            }
            return GanTuyenVaoDan(ctx, tuyenChon, tong);
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at a prompt is sent as empty text, which selects the detach path.
        return _cho == Cho.Khong ? CommandResult.Completed : OnText("", ctx);
    }

    /// <summary>Gắn mọi tuyến đang chọn vào dàn cho trước; đặt về null là gỡ khỏi dàn nào đang giữ.</summary>
    private CommandResult GanTuyenVaoDan(CommandContext ctx, List<AecDuctRun> tuyen, AecAcUnit? dan)
    {
        // A null unit writes Guid.Empty, which removes the unit link from every listed run.
        Guid id = dan?.Id ?? Guid.Empty;
        // All per-run undo records share one group, and the finally block closes the group even
        // when an update throws.
        ctx.Undo.BeginGroup();
        try
        {
            foreach (var run in tuyen)
            {
                var before = run.CloneEntity();
                run.UnitId = id;
                ctx.PushGeometryUndo(run, before, run.CloneEntity(), Name);
            }
        }
        finally
        {
            ctx.Undo.EndGroup(Name);
        }
        if (dan == null)
        {
            ctx.Msg($"DUCTJOIN: gỡ {tuyen.Count} tuyến khỏi dàn.");
        }
        else
        {
            // The tally is taken after the IDs are written, so the reported counts and supply
            // airflow include the runs just linked.
            var cong = dan.Tally(ctx.Document.ActiveEntities.ToList());
            ctx.Msg($"DUCTJOIN: nối {tuyen.Count} tuyến vào dàn {dan.PlanLabel}. " +
                    $"Dàn này giờ {cong.RunCount} tuyến, {cong.TerminalCount} miệng gió, " +
                    $"cấp {cong.SupplyAirflowM3H:0} m³/h.");
        }
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Gắn miệng gió và phụ kiện vào tuyến cho trước; đặt null là gỡ khỏi mọi tuyến đang giữ.</summary>
    private CommandResult GanVaoTuyen(CommandContext ctx, List<AecAirTerminal> mieng,
                                      List<AecDuctFitting> phuKien, AecDuctRun? tuyen)
    {
        // Air terminals are always overwritten with this ID, so an earlier link is replaced; a
        // null run clears it.
        Guid tuyenId = tuyen?.Id ?? Guid.Empty;
        var ghiChu = new List<string>();
        ctx.Undo.BeginGroup();
        try
        {
            foreach (var ma in mieng)
            {
                var truoc = ma.CloneEntity();
                ma.DuctRunId = tuyenId;
                ctx.PushGeometryUndo(ma, truoc, ma.CloneEntity(), Name);
            }
            foreach (var pk in phuKien)
            {
                var truoc = pk.CloneEntity();
                // A fitting fills its first empty slot in the order inlet, outlet, then branch,
                // and branch only for a tee. Example: a tee whose inlet is already set gets the
                // run as its outlet.
                if (tuyen == null)
                {
                    pk.UpstreamRunId = Guid.Empty;
                    pk.DownstreamRunId = Guid.Empty;
                    pk.BranchRunId = Guid.Empty;
                    ghiChu.Add("gỡ cả ba đầu");
                }
                else if (pk.UpstreamRunId == Guid.Empty)
                {
                    pk.UpstreamRunId = tuyenId;
                    ghiChu.Add("đầu vào");
                }
                else if (pk.DownstreamRunId == Guid.Empty)
                {
                    pk.DownstreamRunId = tuyenId;
                    ghiChu.Add("đầu ra");
                }
                else if (pk.Kind == DuctFittingKind.Tee && pk.BranchRunId == Guid.Empty)
                {
                    pk.BranchRunId = tuyenId;
                    ghiChu.Add("nhánh rẽ");
                }
                else ghiChu.Add("đã đủ đầu, bỏ qua");
                ctx.PushGeometryUndo(pk, truoc, pk.CloneEntity(), Name);
            }
        }
        finally
        {
            ctx.Undo.EndGroup(Name);
        }

        string noi = $"{mieng.Count} miệng gió" +
                     (phuKien.Count > 0 ? $" và {phuKien.Count} phụ kiện" : "");
        if (tuyen == null)
        {
            ctx.Msg($"DUCTJOIN: gỡ {noi} khỏi tuyến.");
        }
        else
        {
            // The run's tally is taken after linking and reports its terminal count, carried
            // airflow and velocity.
            var cong = tuyen.Tally(ctx.Document.ActiveEntities.ToList());
            ctx.Msg($"DUCTJOIN: cắm {noi} vào tuyến {tuyen.Tag}" +
                    (ghiChu.Count > 0 ? " (" + string.Join(", ", ghiChu.Distinct()) + ")" : "") +
                    $". Tuyến này giờ {cong.TerminalCount} miệng gió, {cong.CarriedAirflowM3H:0} m³/h, " +
                    $"{cong.VelocityMs:0.0} m/s.");
        }
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

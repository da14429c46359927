/*
 * Builds a dropped-ceiling entity on the CEILING layer from one of three boundary sources: points
 * clicked in turn, an existing closed polyline found through SlabCommand.TimDuongBaoKin, or rooms
 * detected from the active walls. The private step value decides what each input means: OnPoint
 * collects points or picks a boundary, OnText handles option letters and typed parameters, and
 * OnEnter finishes or backs out of a step. Every ceiling is built by Dung, so it takes the current
 * thickness, drop, layer and active level. Each creation is wrapped in one undo group.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// CEILING — tấm trần thả.
/// <para>Chỉ điểm biên, chọn đường bao kín có sẵn, hoặc tự dò các phòng kín từ tường.</para>
/// </summary>
public sealed class CeilingCommand : CadCommandBase
{
    private enum Buoc { ChoDiem, ChoDuongBao, ChoXoaDuongBao, ChoDay, ChoTreo }
    private readonly List<Vec2> _diem = [];
    private Buoc _buoc = Buoc.ChoDiem;
    /// <summary>
    /// Holds the polyline picked with option C, so it can be deleted once the user confirms in the
    /// ChoXoaDuongBao step.
    /// </summary>
    private CadPolyline? _baoDaDung;

    /// <summary>
    /// Thickness and drop below structure, in mm. Start does not reset them, so values typed with D
    /// or H carry over to later runs of the same command instance.
    /// </summary>
    private double _day = 12, _treo = 300;

    public override string Name => "CEILING";

    public override void Start(CommandContext ctx)
    {
        // Clearing RubberBandFrom stops a rubber band from a previous run being drawn from a stale
        // point.
        _diem.Clear(); _buoc = Buoc.ChoDiem; _baoDaDung = null; RubberBandFrom = null;
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("CEILING").Id;
        ctx.Msg($"CEILING — trần thả. Tấm dày {_day:0} mm, hạ {_treo:0} mm dưới đáy kết cấu.");
        HoiDiemDau();
    }

    private void HoiDiemDau()
    {
        _buoc = Buoc.ChoDiem;
        Prompt = "Chỉ điểm biên trần hoặc [C=chọn đường bao kín/T=tự dò từ tường/D=dày tấm/H=cao độ treo]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.ChoDiem:
                // Points are not counted here; the minimum of 3 vertices is checked only when
                // Enter is pressed.
                _diem.Add(point); RubberBandFrom = point; Prompt = "Điểm tiếp (Enter kết thúc, cần ≥3):";
                return CommandResult.Continue;

            case Buoc.ChoDuongBao:
                var bao = SlabCommand.TimDuongBaoKin(ctx, point);
                if (bao == null)
                {
                    ctx.Msg("Không thấy đường bao kín nào ở đó. Đường bao phải là pline ĐÃ khép kín, ≥3 đỉnh.");
                    return CommandResult.Continue;
                }
                _baoDaDung = bao;
                // Arc segments are flattened into plain vertices so the ceiling boundary is a
                // polygon. This replaces any points clicked before C was chosen.
                _diem.Clear(); _diem.AddRange(bao.HasArcs ? bao.Flatten() : bao.Vertices);
                _buoc = Buoc.ChoXoaDuongBao;
                Prompt = "Xoá đường bao gốc? [Y=có/N=không] <N>:";
                return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string? text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.ChoDay:
                // A thickness below 1 is rejected and the step stays at ChoDay so the user can
                // type again. A valid value returns to the point prompt.
                if (!SlabParamParser.TryDouble(t, out var day) || day < 1)
                    ctx.Msg($"Chiều dày tấm trần phải là số ≥ {1} mm.");
                else { _day = day; ctx.Msg($"Dày tấm trần = {_day:0} mm."); HoiDiemDau(); }
                return CommandResult.Continue;
            case Buoc.ChoTreo:
                // Unlike thickness, a drop of 0 is accepted.
                if (!SlabParamParser.TryDouble(t, out var treo) || treo < 0)
                    ctx.Msg("Cao độ treo là số mm ≥ 0, đo từ đáy kết cấu HẠ XUỐNG mặt dưới trần.");
                else { _treo = treo; ctx.Msg($"Cao độ treo = hạ {_treo:0} mm dưới đáy kết cấu."); HoiDiemDau(); }
                return CommandResult.Continue;
            case Buoc.ChoXoaDuongBao:
                // Any answer starting with Y (for example "yes") deletes the source polyline. Any
                // other text keeps it, and so does a bare Enter, through OnEnter.
                var xoaBao = t.StartsWith("Y", StringComparison.OrdinalIgnoreCase);
                return TaoTran(ctx, _diem, xoaBao ? _baoDaDung : null);
        }

        // Only reached in the ChoDiem and ChoDuongBao steps, because the other three cases return
        // above. An unknown letter is ignored.
        if (t.Equals("C", StringComparison.OrdinalIgnoreCase))
        { _buoc = Buoc.ChoDuongBao; Prompt = "Chọn đường bao kín để biến thành trần:"; return CommandResult.Continue; }
        if (t.Equals("T", StringComparison.OrdinalIgnoreCase)) return TuDoTuTuong(ctx);
        if (t.Equals("D", StringComparison.OrdinalIgnoreCase))
        { _buoc = Buoc.ChoDay; Prompt = $"Chiều dày tấm trần (mm) <{_day:0}>:"; return CommandResult.Continue; }
        if (t.Equals("H", StringComparison.OrdinalIgnoreCase))
        {
            _buoc = Buoc.ChoTreo;
            Prompt = $"Cao độ treo — hạ xuống bao nhiêu dưới đáy kết cấu (mm) <{_treo:0}>:";
            return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_buoc == Buoc.ChoXoaDuongBao) return TaoTran(ctx, _diem, null);
        // Enter during a parameter prompt keeps the current value and goes back to asking for
        // points.
        if (_buoc is Buoc.ChoDay or Buoc.ChoTreo) { HoiDiemDau(); return CommandResult.Continue; }
        // With fewer than 3 points the command cancels. The message appears only if some points
        // were clicked, so a bare Enter cancels silently.
        if (_diem.Count < 3)
        {
            if (_diem.Count > 0) ctx.Msg("Trần cần ít nhất 3 đỉnh.");
            return CommandResult.Cancelled;
        }
        return TaoTran(ctx, _diem, null);
    }

    private CommandResult TuDoTuTuong(CommandContext ctx)
    {
        var tuongs = ctx.Document.ActiveEntities.OfType<AecWall>().ToList();
        if (tuongs.Count == 0)
        {
            ctx.Msg("Chưa có tường nào để dò biên trần.");
            return CommandResult.Cancelled;
        }
        var phong = SpaceBoundaryDetector.DetectRooms(tuongs);
        if (phong.Count == 0) { ctx.Msg("Không dò được phòng kín nào từ tường."); return CommandResult.Cancelled; }

        double tong = 0; var sl = 0;
        // All detected ceilings share one undo group, so a single undo removes them all. The
        // finally block closes the group even if adding throws.
        ctx.Undo.BeginGroup();
        try
        {
            foreach (var p in phong)
            {
                // Degenerate rooms are skipped, so sl can be smaller than phong.Count.
                if (p.Boundary.Count < 3) continue;
                var t = Dung(ctx, p.Boundary);
                ctx.AddNewWithUndo(t, "CEILING");
                tong += t.AreaMm2; sl++;
            }
        }
        finally { ctx.Undo.EndGroup("CEILING"); }

        // Areas are in mm² and divided by 1e6 to give m²; for example 12,500,000 mm² prints as
        // 12.50.
        ctx.Msg($"CEILING: dò được {sl} tấm trần từ tường, tổng {tong / 1e6:0.00} m² "
            + "(đo LÒNG phòng, không tính phần nằm trong tường).");
        return CommandResult.Completed;
    }

    private CommandResult TaoTran(CommandContext ctx, List<Vec2> dinh, CadPolyline? xoaBao)
    {
        // Repeated here because the path through ChoXoaDuongBao reaches this method without
        // OnEnter's count check.
        if (dinh.Count < 3)
        {
            ctx.Msg("Trần cần ít nhất 3 đỉnh.");
            return CommandResult.Cancelled;
        }
        var tran = Dung(ctx, dinh);
        // Adding the ceiling and removing the source polyline share one undo group, so one undo
        // restores both.
        ctx.Undo.BeginGroup();
        try
        {
            ctx.AddNewWithUndo(tran, "CEILING");
            if (xoaBao != null) ctx.RemoveWithUndo([xoaBao], "CEILING");
        }
        finally { ctx.Undo.EndGroup("CEILING"); }
        ctx.Msg($"CEILING: {tran.AreaMm2 / 1e6:0.00} m² thạch cao, tấm dày {tran.ThicknessMm:0} mm, {tran.DropLabel} mm.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// ToList copies the vertices, so clearing _diem later does not change the ceiling's boundary.
    /// </summary>
    private AecCeiling Dung(CommandContext ctx, IEnumerable<Vec2> dinh) => new()
    {
        Boundary = dinh.ToList(),
        ThicknessMm = _day,
        DropMm = _treo,
        LayerId = ctx.Document.GetOrCreateLayer("CEILING").Id,
        LevelId = ctx.Document.ActiveLevelId,
    };
}

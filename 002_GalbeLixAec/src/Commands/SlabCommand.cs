/*
 * Runs the SLAB command as a small state machine driven by Buoc. Points clicked in ChoDiem collect
 * in _diem. The C option replaces them with the vertices of a picked closed polyline and then asks
 * whether to delete that polyline. D and H switch to steps that read the thickness or the level,
 * then return to point entry. Every path ends in Dung, which builds an AecSlab from a vertex list
 * plus the current _day and _cot. TaoSan adds one slab, TuDoTuTuong adds one slab per room found
 * by SlabBoundaryFromWalls, and each runs inside a single undo group.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// SLAB — create a concrete floor slab.
/// Click boundary points (rubber band) then Enter, or
/// [C]=select an existing closed polyline / [T]=detect from the storey's walls,
/// then [D]=thickness [H]=level.
/// </summary>
public sealed class SlabCommand : CadCommandBase
{
    /// <summary>
    /// Boundary vertices shared by every step; D and H return to point entry without clearing it,
    /// so points clicked before changing thickness or level are kept.
    /// </summary>
    private readonly List<Vec2> _diem = new();
    private double _day = 100;     // thickness, default 100 mm
    private double _cot = 0;       // top-of-slab level vs storey datum, mm (negative = drop slab)
    /// <summary>
    /// Current step; OnPoint, OnText and OnEnter all branch on it, and a step a method doesn't
    /// handle just returns Continue.
    /// </summary>
    private Buoc _buoc = Buoc.ChoDiem;
    /// <summary>
    /// Polyline chosen with C, kept only so TaoSan can delete it when the answer starts with Y.
    /// </summary>
    private CadPolyline? _baoDaDung;

    public override string Name => "SLAB";

    public override void Start(CommandContext ctx)
    {
        _diem.Clear();
        _buoc = Buoc.ChoDiem;
        _baoDaDung = null;
        RubberBandFrom = null;
        // The SLAB layer becomes the document's current layer as a side effect; Dung also puts
        // each slab on that layer itself.
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("SLAB").Id;
        ctx.Msg($"SLAB — sàn bê tông. Dày {_day:0} mm, cốt {_cot:+0;-0;0} so với cốt tầng.");
        HoiDiemDau();
    }

    private void HoiDiemDau()
    {
        _buoc = Buoc.ChoDiem;
        Prompt = "Chỉ điểm biên sàn hoặc [C=chọn đường bao kín/T=tự dò từ tường/D=dày/H=cốt sàn]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.ChoDiem:
                _diem.Add(point);
                // Each new point restarts the rubber band from itself, so the preview line runs
                // from the last vertex.
                RubberBandFrom = point;
                Prompt = "Điểm tiếp (Enter kết thúc, cần ≥3):";
                return CommandResult.Continue;

            case Buoc.ChoDuongBao:
            {
                // Any click picks the nearest qualifying polyline, however far away; null comes
                // back only when the document has none.
                var pl = TimDuongBaoKin(ctx, point);
                if (pl is null)
                {
                    ctx.Msg("Không thấy đường bao kín nào ở đó. Đường bao phải là pline ĐÃ khép kín, ≥3 đỉnh.");
                    return CommandResult.Continue;
                }
                _baoDaDung = pl;
                _diem.Clear();
                // Arc segments are flattened to straight vertices because the slab boundary is a
                // plain point list.
                _diem.AddRange(pl.HasArcs ? pl.Flatten() : pl.Vertices);
                _buoc = Buoc.ChoXoaDuongBao;
                Prompt = "Xoá đường bao gốc? [Y=có/N=không] <N>:";
                return CommandResult.Continue;
            }
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.ChoDay:
                // Bad input or a value under 1 mm keeps this step open so the user can type again:
                // 0.5 is rejected, 1 is accepted.
                if (!SlabParamParser.TryDouble(s, out var day) || day < 1)
                {
                    ctx.Msg($"Chiều dày phải là số ≥ {1:0} mm.");
                    return CommandResult.Continue;
                }
                _day = day;
                ctx.Msg($"Dày sàn = {_day:0} mm.");
                HoiDiemDau();
                return CommandResult.Continue;

            case Buoc.ChoCot:
                if (!SlabParamParser.TryDouble(s, out var cot))
                {
                    ctx.Msg("Cốt sàn là số mm so với cốt tầng; số âm là sàn hạ (ví dụ -50).");
                    return CommandResult.Continue;
                }
                _cot = cot;
                ctx.Msg($"Cốt mặt sàn = {_cot:+0;-0;0} mm so với cốt tầng.");
                HoiDiemDau();
                return CommandResult.Continue;

            case Buoc.ChoXoaDuongBao:
            {
                // Any answer beginning with Y, such as "yes", deletes the source polyline; any
                // other text keeps it, the same as Enter.
                var xoa = s.StartsWith("Y", StringComparison.OrdinalIgnoreCase);
                return TaoSan(ctx, _diem, xoa ? _baoDaDung : null);
            }

            // Reached in ChoDiem and also in ChoDuongBao, so an option letter typed while picking
            // a polyline still switches mode; unrecognised text is ignored.
            default:
                if (s.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.ChoDuongBao;
                    Prompt = "Chọn đường bao kín để biến thành sàn:";
                    return CommandResult.Continue;
                }
                if (s.Equals("T", StringComparison.OrdinalIgnoreCase))
                    return TuDoTuTuong(ctx);
                if (s.Equals("D", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.ChoDay;
                    Prompt = $"Chiều dày sàn (mm) <{_day:0}>:";
                    return CommandResult.Continue;
                }
                if (s.Equals("H", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.ChoCot;
                    Prompt = $"Cốt mặt sàn so với cốt tầng (mm, âm = sàn hạ) <{_cot:0}>:";
                    return CommandResult.Continue;
                }
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter here takes the default N: the slab is made and the picked polyline stays.
        if (_buoc == Buoc.ChoXoaDuongBao)
            return TaoSan(ctx, _diem, null);
        if (_buoc is Buoc.ChoDay or Buoc.ChoCot)
        {
            // An empty Enter keeps the value shown in angle brackets and returns to point entry.
            HoiDiemDau();
            return CommandResult.Continue;
        }
        // Cancels silently when nothing was clicked; with 1 or 2 points it explains the reason
        // before cancelling.
        if (_diem.Count < 3)
        {
            if (_diem.Count > 0) ctx.Msg("Sàn cần ít nhất 3 đỉnh.");
            return CommandResult.Cancelled;
        }
        return TaoSan(ctx, _diem, null);
    }

    /// <summary>Auto-detect floor slab outlines from the storey's walls and
    /// create one slab per room. Outline = room boundary pushed out to the
    /// walls' wall-FACE centerline. Entities go in undoable as one group.</summary>
    private CommandResult TuDoTuTuong(CommandContext ctx)
    {
        // Walls come from ActiveEntities, so only walls in the active set feed detection.
        var walls = ctx.Document.ActiveEntities.OfType<AecWall>().ToList();
        if (walls.Count == 0)
        {
            ctx.Msg("Chưa có tường nào để dò biên sàn.");
            return CommandResult.Cancelled;
        }
        var rooms = SlabBoundaryFromWalls.Detect(walls);
        if (rooms.Count == 0)
        {
            ctx.Msg("Không dò được vùng kín nào từ tường.");
            return CommandResult.Cancelled;
        }
        double tongM2 = 0;
        // All slabs go into one group, so a single undo removes every detected slab; the finally
        // closes the group even if an add throws.
        ctx.Undo.BeginGroup();
        try
        {
            foreach (var roomOutline in rooms)
            {
                var slab = Dung(ctx, roomOutline);
                ctx.AddNewWithUndo(slab, "SLAB");
                tongM2 += slab.AreaMm2;
            }
        }
        finally { ctx.Undo.EndGroup("SLAB"); }
        ctx.Msg($"SLAB: dò được {rooms.Count} tấm sàn từ tường, tổng {tongM2 / 1_000_000:0.00} m², dày {_day:0} mm.");
        return CommandResult.Completed;
    }

    private CommandResult TaoSan(CommandContext ctx, List<Vec2> dinh, CadPolyline? xoaBao)
    {
        if (dinh.Count < 3)
        {
            ctx.Msg("Sàn cần ít nhất 3 đỉnh.");
            return CommandResult.Cancelled;
        }
        // Built before the group opens; removing the source polyline then joins the add in the
        // same group, so one undo restores both.
        var slab = Dung(ctx, dinh);
        ctx.Undo.BeginGroup();
        try
        {
            ctx.AddNewWithUndo(slab, "SLAB");
            if (xoaBao is not null)
                ctx.RemoveWithUndo(new[] { xoaBao }, "SLAB");
        }
        finally { ctx.Undo.EndGroup("SLAB"); }

        // Area is held in mm², so dividing by 1,000,000 gives m² (24,000,000 → 24.00). The drop
        // note appears only when _cot is non-zero.
        ctx.Msg($"SLAB: {slab.AreaMm2 / 1_000_000:0.00} m², dày {_day:0} mm, " +
                $"bê tông {slab.ConcreteVolumeM3:0.000} m³" +
                (Math.Abs(_cot) > 1e-9 ? $", sàn hạ {_cot:0} mm." : "."));
        return CommandResult.Completed;
    }

    /// <summary>
    /// ToList copies the vertices, so later changes to _diem can't alter the slab; thickness and
    /// level are the values in effect at creation.
    /// </summary>
    private AecSlab Dung(CommandContext ctx, IEnumerable<Vec2> dinh) => new()
    {
        Boundary = dinh.ToList(),
        ThicknessMm = _day,
        TopOffsetMm = _cot,
        LayerId = ctx.Document.GetOrCreateLayer("SLAB").Id,
        LevelId = ctx.Document.ActiveLevelId
    };

    /// <summary>
    /// Shared with SLABHOLE. Each closed polyline with at least 3 vertices is scored by its edge
    /// nearest the click, including the closing edge from the last vertex back to the first; the
    /// strict &lt; keeps the first polyline found on a tie.
    /// </summary>
    internal static CadPolyline? TimDuongBaoKin(CommandContext ctx, Vec2 diem)
    {
        CadPolyline? pickBest = null;
        double best = double.MaxValue;
        foreach (var pl in ctx.Document.ActiveEntities.OfType<CadPolyline>())
        {
            if (!pl.IsClosed || pl.Vertices.Count < 3) continue;
            var pts = pl.HasArcs ? pl.Flatten() : pl.Vertices;
            for (int k = 0; k < pts.Count; k++)
            {
                double d = CadLine.PointToSegmentDistance(diem, pts[k], pts[(k + 1) % pts.Count]);
                if (d < best) { best = d; pickBest = pl; }
            }
        }
        return pickBest;
    }

    private enum Buoc { ChoDiem, ChoDuongBao, ChoXoaDuongBao, ChoDay, ChoCot }
}

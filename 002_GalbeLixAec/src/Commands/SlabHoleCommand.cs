/*
 * Cuts an opening into an existing slab. The hole outline comes either from clicked points
 * finished with Enter or, after typing C, from the closed polyline nearest the next click, which
 * cuts at once. Khoet finds the first active slab that contains the outline's centroid. It then
 * adds a SlabOpening holding a copy of the outline and records a geometry undo from clones taken
 * before and after the change.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// SLABHOLE — record an interruption (core hole) in an existing slab. The point
/// under the centroid of a clicked polygon (or of the typed points) picks the
/// slab that contains it; the polygon becomes an opening recorded on the slab,
/// subtracted from both m² and the concrete-volume report.
/// </summary>
public sealed class SlabHoleCommand : CadCommandBase
{
    private readonly List<Vec2> _diem = new();
    private bool _choDuongBao;

    public override string Name => "SLABHOLE";

    public override void Start(CommandContext ctx)
    {
        _diem.Clear();
        _choDuongBao = false;
        RubberBandFrom = null;
        ctx.Msg("SLABHOLE — khoét lỗ sàn.");
        Prompt = "Chỉ điểm biên lỗ hoặc [C=chọn đường bao kín]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // In pick mode the click selects a polyline and is not added as a vertex; any points
        // clicked earlier are discarded.
        if (_choDuongBao)
        {
            var pl = SlabCommand.TimDuongBaoKin(ctx, point);
            if (pl is null)
            {
                ctx.Msg("Không thấy đường bao kín nào ở đó.");
                return CommandResult.Continue;
            }
            _diem.Clear();
            _diem.AddRange(pl.HasArcs ? pl.Flatten() : pl.Vertices);
            return Khoet(ctx);
        }
        _diem.Add(point);
        RubberBandFrom = point;
        Prompt = "Điểm tiếp (Enter kết thúc, cần ≥3):";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Only C is understood; any other text is ignored and the command keeps waiting.
        if ((text ?? "").Trim().Equals("C", StringComparison.OrdinalIgnoreCase))
        {
            _choDuongBao = true;
            Prompt = "Chọn đường bao kín làm lỗ sàn:";
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => _diem.Count >= 3 ? Khoet(ctx) : CommandResult.Cancelled;

    private CommandResult Khoet(CommandContext ctx)
    {
        if (_diem.Count < 3)
        {
            ctx.Msg("Lỗ sàn cần ít nhất 3 đỉnh.");
            return CommandResult.Cancelled;
        }

        // The centroid, not any vertex, decides the slab, so a hole straddling a slab edge goes to
        // whichever slab holds its centre; when several contain it, the first in ActiveEntities
        // wins.
        var tam = AecSlab.PolygonCentroid(_diem);
        var slab = ctx.Document.ActiveEntities.OfType<AecSlab>()
            .FirstOrDefault(s => s.ContainsPoint(tam));
        if (slab is null)
        {
            ctx.Msg("Không có tấm sàn nào phủ chỗ này — vẽ sàn trước rồi mới khoét lỗ.");
            return CommandResult.Cancelled;
        }

        // Cloned before the change so the undo entry holds the slab without this opening.
        var before = slab.CloneEntity();
        slab.Openings.Add(new SlabOpening { Boundary = _diem.ToList(), Name = "Lỗ mở" });
        ctx.PushGeometryUndo(slab, before, slab.CloneEntity(), "SLABHOLE");
        ctx.Msg($"SLABHOLE: lỗ {AecSlab.PolygonArea(_diem) / 1_000_000:0.00} m². " +
                $"Sàn còn {slab.AreaMm2 / 1_000_000:0.00} m², bê tông {slab.ConcreteVolumeM3:0.000} m³.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// EXPLODE (X): tách khối chèn thành các đối tượng của định nghĩa (đưa về toạ độ bản vẽ, định nghĩa thuộc tính
/// giữ nguyên là ATTDEF), polyline thành các đoạn thẳng và cung. Vật khác giữ nguyên. Một nhóm undo.
/// </summary>
public sealed class ExplodeCommand : SelectionActionCommandBase
{
    public override string Name => "EXPLODE";

    protected override string SelectPrompt => "Chọn đối tượng cần tách:";

    protected override CommandResult ApDung(CommandContext ctx, IReadOnlyList<Entity> vat) => Apply(ctx, vat);

    public static CommandResult Apply(CommandContext ctx, IReadOnlyList<Entity> vat)
    {
        ctx.Document.ClearSelection();
        var khoi = vat.OfType<CadBlockReference>().Where(b => !ctx.Document.IsOnLockedLayer(b)).ToList();
        var daTuyen = vat.OfType<CadPolyline>().Where(p => !ctx.Document.IsOnLockedLayer(p) && p.Vertices.Count >= 2).ToList();
        if (khoi.Count + daTuyen.Count == 0)
        {
            ctx.Msg("EXPLODE: không có đối tượng tách được (khối chèn, polyline).");
            return CommandResult.Cancelled;
        }
        int moi = 0;
        ctx.Undo.BeginGroup();
        try
        {
            if (khoi.Count > 0) moi += ExplodeBlockReferences(ctx, khoi);
            foreach (var pl in daTuyen)
            {
                var manh = ExplodePolyline(pl);
                foreach (var m in manh) ctx.AddWithUndo(m, "EXPLODE");
                moi += manh.Count;
            }
            ctx.RemoveWithUndo(daTuyen, "EXPLODE");
        }
        finally { ctx.Undo.EndGroup("EXPLODE"); }
        ctx.Msg($"EXPLODE: tách {khoi.Count + daTuyen.Count} đối tượng thành {moi}.");
        return CommandResult.Completed;
    }

    /// <summary>Tách các khối chèn (có định nghĩa) trong bản vẽ; trả số đối tượng mới. Khối chèn nguồn bị gỡ.</summary>
    public static int ExplodeBlockReferences(CommandContext ctx, List<CadBlockReference> inserts)
    {
        int moi = 0;
        var daTach = new List<Entity>();
        foreach (var insert in inserts)
        {
            if (!ctx.Document.Blocks.TryGetValue(insert.BlockName, out var def))
            {
                ctx.Msg($"EXPLODE: không có định nghĩa khối '{insert.BlockName}'.");
                continue;
            }
            foreach (var clone in Entity.CloneSet(KhoiDong.ApThamSo(def, insert)))
            {
                if (clone.LayerId == Guid.Empty) clone.LayerId = insert.LayerId;
                clone.LevelId = insert.LevelId;
                clone.PhaseName ??= insert.PhaseName;
                clone.Transform(p => BlockInsertTransform(p, insert));
                insert.DuaChuTheoBanChen(clone);
                ctx.AddWithUndo(clone, "EXPLODE");
                moi++;
            }
            daTach.Add(insert);
        }
        if (daTach.Count > 0) ctx.RemoveWithUndo(daTach, "EXPLODE");
        return moi;
    }

    /// <summary>Điểm trong toạ độ khối → toạ độ bản vẽ theo bản chèn (tỉ lệ, soi gương, xoay, dời).</summary>
    public static Vec2 BlockInsertTransform(Vec2 p, CadBlockReference insert) => insert.RaToaDoBanVe(p);

    /// <summary>Các đoạn của polyline: đoạn thẳng → <see cref="CadLine"/>, đoạn có bulge → <see cref="CadArc"/> ba điểm.</summary>
    public static List<Entity> ExplodePolyline(CadPolyline pl)
    {
        var ra = new List<Entity>();
        foreach (var (a, b, bulge) in pl.Segments())
        {
            if (Vec2.Distance(a, b) < 1e-12) continue;
            Entity e;
            if (Math.Abs(bulge) < 1e-12)
                e = new CadLine { Start = a, End = b };
            else
            {
                var d = b - a;
                var phai = new Vec2(d.Y, -d.X).Normalized();
                e = new CadArc { Start = a, Mid = (a + b) / 2 + phai * (bulge * d.Length / 2), End = b };
            }
            e.LayerId = pl.LayerId;
            e.LevelId = pl.LevelId;
            e.PhaseName = pl.PhaseName;
            e.ColorIndex = pl.ColorIndex;
            e.LinetypeName = pl.LinetypeName;
            e.LineweightMm = pl.LineweightMm;
            ra.Add(e);
        }
        return ra;
    }
}

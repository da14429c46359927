using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Làm mới cấu kiện neo theo lưới trục (cột, dầm) khi tim trục thay đổi: dời theo lưới mới,
/// hoặc ghi độ lệch tim vào mối neo. Mọi thay đổi nằm trong một undo group.
/// </summary>
public static class AxisGridSync
{
    /// <summary>
    /// Dời mọi cấu kiện neo theo lưới này tới tim trục mới, TRONG undo group. Trả về số cấu kiện động.
    /// </summary>
    public static int ApplyWithUndo(CommandContext ctx, AecAxisGrid grid, string tenLenh)
    {
        // A null context or grid yields zero, and no undo group is opened.
        if (ctx == null || grid == null) return 0;

        var soDoi = 0;
        ctx.Undo.BeginGroup();
        // The list is a snapshot, so pushing undo while iterating never alters the collection
        // being walked.
        foreach (Entity e in ctx.Document.ActiveEntities.ToList())
        {
            if (e is not (AecColumn or AecBeam)) continue;
            // Chụp trạng thái TRƯỚC KHI dời để undo trả cấu kiện về đúng chỗ cũ.
            var truoc = e.CloneEntity();
            var daDoi = e switch
            {
                AecColumn c => c.ResolveFromGrid(grid),
                AecBeam d => d.ResolveFromGrid(grid),
                _ => false,
            };
            // A member the grid left in place gets no undo entry and is not counted.
            if (!daDoi) continue;
            ctx.PushGeometryUndo(e, truoc, e.CloneEntity(), tenLenh);
            soDoi++;
        }
        // The group is closed even when nothing moved, so every BeginGroup gets its EndGroup.
        ctx.Undo.EndGroup(tenLenh + " (cấu kiện theo trục)");
        // Redraw happens only when at least one member actually moved.
        if (soDoi > 0) ctx.Redraw();
        return soDoi;
    }

    /// <summary>
    /// Ghi độ lệch tim vào mọi mối neo đang lệch, TRONG undo group. Cấu kiện không nhúc nhích
    /// — chỉ mối neo lưu thêm offset; từ lượt sau, cấu kiện đi theo đúng tim trục mới.
    /// Trả về số mối neo vừa được ghi.
    /// </summary>
    public static int AbsorbWithUndo(CommandContext ctx, AecAxisGrid grid, string tenLenh)
    {
        if (ctx == null || grid == null) return 0;

        var ghi = 0;
        ctx.Undo.BeginGroup();
        foreach (Entity e in ctx.Document.ActiveEntities.ToList())
        {
            if (e is not (AecColumn or AecBeam)) continue;
            // The state before recording is captured so that undo removes the stored offset again.
            var truoc = e.CloneEntity();
            var coLech = e switch
            {
                AecColumn c => c.AbsorbDriftFrom(grid),
                AecBeam d => d.AbsorbDriftFrom(grid),
                _ => false,
            };
            if (!coLech) continue;
            ctx.PushGeometryUndo(e, truoc, e.CloneEntity(), tenLenh);
            ghi++;
        }
        ctx.Undo.EndGroup(tenLenh + " (ghi độ lệch tim)");
        // There is no redraw here, since members keep their position and only the anchor changes.
        return ghi;
    }

    /// <summary>Dòng báo khi đã ghi độ lệch — cấu kiện vẫn nguyên, phải nói rõ vì không có gì "đổi".</summary>
    public static string MoTaGhiLech(int soCauKien) =>
        $"{soCauKien} cấu kiện đang lệch tim trục — độ lệch đã được ghi vào mối neo, " +
        "cấu kiện giữ nguyên chỗ và vẫn đi theo trục.";

    /// <summary>Dòng báo sau khi dời cấu kiện theo lưới.</summary>
    public static string MoTa(int soCauKien)
    {
        if (soCauKien == 0) return "không có cấu kiện nào neo theo trục phải dời.";
        return $"{soCauKien} cấu kiện neo theo trục đã dời theo lưới.";
    }
}

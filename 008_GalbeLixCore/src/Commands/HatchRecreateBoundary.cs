using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Kết quả của <see cref="HatchRecreateBoundary.Run"/> — số đối tượng biên đã tạo và hatch có được liên kết
/// với biên mới hay không.
/// </summary>
public sealed record HatchRecreateResult(int Created, bool Associated);

/// <summary>
/// Dựng lại biên của một hatch đã tồn tại — lõi của mục "Re-create boundary" trong hộp thoại <c>HATCHEDIT</c>.
/// Tách thành lớp riêng để test được mà không cần mở hộp thoại.
/// </summary>
public static class HatchRecreateBoundary
{
    /// <summary>
    /// <paramref name="region"/> = true → <see cref="CadRegion"/> (một đối tượng cho cả vùng);
    /// false → <see cref="CadPolyline"/> kín, một vòng một đa-tuyến.
    /// <paramref name="associate"/> → gắn hatch với biên mới qua <see cref="HatchAssociation.Attach"/>.
    /// </summary>
    public static HatchRecreateResult Run(CommandContext ctx, CadHatch hatch, bool region, bool associate)
    {
        // SplitStitched, không phải Boundary nguyên — hatch nhiều vòng biên lưu Boundary là mọi vòng nối liền;
        // tạo thẳng một CadPolyline từ đó sẽ là một đa-tuyến tự cắt. Mỗi vòng một đối tượng riêng.
        var vongBien = HatchIslands.SplitStitched(hatch.Boundary);
        // A hatch whose boundary splits into no loops yields no objects and no undo group.
        if (vongBien.Count == 0)
        {
            ctx.Msg("HATCHEDIT: vùng tô không có vòng biên nào để dựng lại.");
            return new HatchRecreateResult(0, false);
        }

        // Dựng xong danh sách ứng viên trước, rồi mới ghi trong một nhóm hoàn tác.
        var ungVien = new List<Entity>();
        if (region)
        {
            // A region is built from the whole stitched boundary as a single object, unlike the
            // polyline branch.
            ungVien.Add(RegionConversion.NewRegion(hatch.Boundary, hatch));
        }
        else
        {
            foreach (var vong in vongBien)
                ungVien.Add(new CadPolyline
                {
                    IsClosed = true,
                    Vertices = vong.ToList(),
                    LayerId = hatch.LayerId,
                    LevelId = hatch.LevelId,
                    PhaseName = hatch.PhaseName,
                });
        }

        // Objects are added inside one undo group so undo removes every new boundary together with
        // the association step.
        bool daGan = false;
        ctx.Undo.BeginGroup();
        try
        {
            foreach (var e in ungVien)
                ctx.AddWithUndo(e, "HATCHEDIT");

            if (associate)
            {
                // Chụp trạng thái trước khi đổi để "Hoàn tác" khôi phục được hình hatch.
                var before = (CadHatch)hatch.CloneEntity();
                // Every new object is attached; in polyline mode all loops are
                // created and linked.
                if (HatchAssociation.Attach(hatch, ungVien.Select(e => e.Id).ToArray(), default, hatch.IslandStyle))
                {
                    // Attach không tự đẩy lịch sử-hoàn-tác — đẩy riêng một bước hình học.
                    var after = (CadHatch)hatch.CloneEntity();
                    ctx.PushGeometryUndo(hatch, before, after, "HATCHEDIT");
                    daGan = true;
                }
            }
        }
        finally { ctx.Undo.EndGroup("HATCHEDIT"); }

        // The message counts objects created, not loops.
        var daGanTxt = region ? $"{ungVien.Count} region" : $"{ungVien.Count} polyline";
        ctx.Msg(daGan
            ? $"HATCHEDIT: đã dựng lại biên — {daGanTxt}, vùng tô liên kết với biên mới."
            : $"HATCHEDIT: đã dựng lại biên — {daGanTxt}.");
        ctx.Redraw();
        return new HatchRecreateResult(ungVien.Count, daGan);
    }
}

using System.Text.Json.Serialization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Neo một điểm của thanh AEC vào <b>giao trục</b> (<see cref="AxisXIndex"/>,
/// <see cref="AxisYIndex"/>) của một lưới trục, kèm offset (mm) theo hai phương trục.
/// <see cref="GridId"/> rỗng = KHÔNG NEO.
/// </summary>
public readonly record struct AxisGridAnchor(
    Guid GridId, int AxisXIndex, int AxisYIndex, double OffsetXMm, double OffsetYMm)
{
    /// <summary>Độ lệch (mm) tối đa còn coi là bám đúng neo.</summary>
    public const double DungSaiMm = 0.5;

    /// <summary>KHÔNG NEO = (Empty, 0, 0, 0, 0).</summary>
    [JsonIgnore]
    public bool IsAnchored => GridId != Guid.Empty;

    /// <summary>
    /// A null id clears GridId, which makes the anchor unanchored. The axis indices and offsets are
    /// kept as they were.
    /// </summary>
    public AxisGridAnchor WithGrid(Guid? id) => this with { GridId = id ?? Guid.Empty };

    /// <summary>
    /// Điểm neo hiện tại = giao trục + offset theo hai phương trục của lưới. False khi
    /// không neo, lưới khác hoặc giao trục không còn.
    /// </summary>
    public bool TryResolve(AecAxisGrid grid, out Vec2 point)
    {
        point = default;
        if (!IsAnchored || grid is null || grid.Id != GridId) return false;
        if (!grid.TryIntersection(AxisXIndex, AxisYIndex, out var giao)) return false;
        // Offsets run along the grid's DirX and DirY, not along world X and Y, so moving or
        // turning the grid carries the offset with it.
        point = giao + grid.DirX * OffsetXMm + grid.DirY * OffsetYMm;
        return true;
    }

    /// <summary>
    /// Nếu <paramref name="diemThat"/> lệch khỏi điểm neo hiện tại quá
    /// <see cref="DungSaiMm"/>, trả về neo mới có offset đã hấp thụ độ lệch đó.
    /// Không neo hoặc không lệch → false.
    /// </summary>
    public bool TryAbsorb(AecAxisGrid grid, Vec2 diemThat, out AxisGridAnchor neoMoi)
    {
        neoMoi = this;
        if (!TryResolve(grid, out var giaoHienTai)) return false;
        var vuaDit = diemThat - giaoHienTai;
        // Drift up to DungSaiMm is ignored, so float noise never rewrites the anchor. For example,
        // 0.3 mm is left alone and 2 mm is absorbed.
        if (vuaDit.Length <= DungSaiMm) return false;
        // The projected drift is added to the existing offset. For example, with DirX (1,0), DirY
        // (0,1), offset (100, 0) and drift (0, 20), the new offset is (100, 20).
        neoMoi = this with
        {
            OffsetXMm = OffsetXMm + Vec2.Dot(vuaDit, grid.DirX),
            OffsetYMm = OffsetYMm + Vec2.Dot(vuaDit, grid.DirY),
        };
        return true;
    }

    /// <summary>Neo vào giao trục (<paramref name="ix"/>, <paramref name="iy"/>) với offset cho trước.</summary>
    /// <param name="grid">Lưới trục; null → không neo.</param>
    public static AxisGridAnchor At(AecAxisGrid? grid, int ix, int iy, double dx = 0, double dy = 0)
        => grid is null ? default : new AxisGridAnchor(grid.Id, ix, iy, dx, dy);

    /// <summary>
    /// Neo một điểm vào giao trục (<paramref name="ix"/>, <paramref name="iy"/>): offset là
    /// hình chiếu của điểm lên hai phương trục tính từ giao. Không có giao → không neo.
    /// </summary>
    public static AxisGridAnchor FromPoint(AecAxisGrid? grid, int ix, int iy, Vec2 point)
    {
        if (grid is null || !grid.TryIntersection(ix, iy, out var giao)) return default;
        var d = point - giao;
        return new AxisGridAnchor(grid.Id, ix, iy,
            Vec2.Dot(d, grid.DirX), Vec2.Dot(d, grid.DirY));
    }

    /// <summary>Mô tả neo để hiển thị: nhãn giao trục và độ lệch.</summary>
    public string MoTa(AecAxisGrid? grid)
    {
        if (!IsAnchored) return "không neo";
        // The label puts the letter axis (Y index) first. If there is no grid or an index is out
        // of range, it falls back to 1-based positions.
        var nhan = grid is not null && AxisXIndex >= 0 && AxisXIndex < grid.CountX
                                    && AxisYIndex >= 0 && AxisYIndex < grid.CountY
            ? grid.LetterLabel(AxisYIndex) + "-" + grid.NumberLabel(AxisXIndex)
            : $"trục chữ thứ {AxisYIndex + 1} × trục số thứ {AxisXIndex + 1}";
        // Offsets under 1e-9 count as zero, and the suffix is omitted.
        var off = System.Math.Abs(OffsetXMm) < 1e-9 && System.Math.Abs(OffsetYMm) < 1e-9
            ? "" : $" lệch ({OffsetXMm:0.#}, {OffsetYMm:0.#}) mm";
        return nhan + off;
    }
}

/// <summary>
/// Lỗi neo của <em>một</em> thanh AEC — thu bởi <see cref="AxisGridAnchoring.Audit"/>.
/// </summary>
public readonly record struct AxisAnchorIssue(
    GalbeLix.Core.Entities.Entity Member, string Kind, AxisAnchorFault Fault, string MoTa);

/*
 * Holds the QLEADER dialog options. Doc loads them from DraftingSettings without checking them.
 * Ghi writes them back only after ChuanHoa has cleaned them. RangBuoc snaps a leader point to the
 * chosen angle constraint, measured from a base point.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Nhóm bộ tuỳ chọn lệnh <c>QLEADER</c> (QuickLeader) — <i>Tốc chú</i>.
/// Đọc/ghi qua <see cref="DraftingSettings"/>.
/// </summary>
public sealed class ThietLapQLeader
{
    // --- Kiểu chú thích ---
    public DimArrowheadKind KieuMuiTen { get; set; }
    public double CoMuiTenMm { get; set; }
    /// <summary>
    /// Defaults to 3. ChuanHoa keeps 0 as given, lifts negative values and 1 to 2, and caps values
    /// at 100.
    /// </summary>
    public int SoDiemToiDa { get; set; } = 3;
    public RangBuocGocQLeader GocDoanDau { get; set; }
    public RangBuocGocQLeader GocDoanHai { get; set; }

    // --- Chú thích ---
    public LoaiChuThichQLeader LoaiChuThich { get; set; }
    public bool HoiBeRong { get; set; } = true;
    public DungLaiChuThichQLeader DungLai { get; set; }
    /// <summary>
    /// Only kept when DungLai is HienTai. ChuanHoa empties it in every other case.
    /// </summary>
    public string ChuDungLai { get; set; } = "";
    public DiemGanChuDuongDan GanChuTrai { get; set; } = DiemGanChuDuongDan.GiuaDongCuoi;
    public DiemGanChuDuongDan GanChuPhai { get; set; } = DiemGanChuDuongDan.GiuaDongDau;
    public bool GachChan { get; set; } = false;

    // --- Đọc/ghi cài đặt ---
    public static ThietLapQLeader Doc(DraftingSettings s) => new ThietLapQLeader
    {
        KieuMuiTen = KieuDauMutDuongDan.TuDimldrblk(s.DimldrblkPath), CoMuiTenMm = s.LeaderArrowSizeMm, SoDiemToiDa = s.QLeaderSoDiemToiDa,
        GocDoanDau = s.QLeaderGocDoanDau, GocDoanHai = s.QLeaderGocDoanHai, LoaiChuThich = s.QLeaderLoaiChuThich,
        HoiBeRong = s.QLeaderHoiBeRong, DungLai = s.QLeaderDungLai, ChuDungLai = s.QLeaderChuDungLai,
        GanChuTrai = s.QLeaderGanChuTrai, GanChuPhai = s.QLeaderGanChuPhai, GachChan = s.QLeaderGachChan,
    };

    public void Ghi(DraftingSettings s)
    {
        // Writes the cleaned copy rather than this instance, so invalid values never reach the
        // settings and this object stays unchanged.
        ThietLapQLeader x = ChuanHoa();

        s.DimldrblkPath = KieuDauMutDuongDan.TenKhoi(x.KieuMuiTen); s.LeaderArrowSizeMm = x.CoMuiTenMm; s.QLeaderSoDiemToiDa = x.SoDiemToiDa;
        s.QLeaderGocDoanDau = x.GocDoanDau; s.QLeaderGocDoanHai = x.GocDoanHai; s.QLeaderLoaiChuThich = x.LoaiChuThich;
        s.QLeaderHoiBeRong = x.HoiBeRong; s.QLeaderDungLai = x.DungLai; s.QLeaderChuDungLai = x.ChuDungLai;
        s.QLeaderGanChuTrai = x.GanChuTrai; s.QLeaderGanChuPhai = x.GanChuPhai; s.QLeaderGachChan = x.GachChan;
    }

    /// <summary>Chuẩn hoá giá trị chọn trong hộp thoại.</summary>
    public ThietLapQLeader ChuanHoa()
    {
        double coMui = CoMuiTenMm;
        // A NaN, infinite, negative or over-1e6 arrow size becomes 0.
        if (double.IsNaN(coMui) || double.IsInfinity(coMui) || coMui < 0 || coMui > 1e6) coMui = 0;

        int maxDiem = SoDiemToiDa;
        // For example, -5 and 1 become 2, 0 stays 0, and 150 is capped to 100 on the next line.
        if (maxDiem < 0 || maxDiem == 1) maxDiem = 2;     // âm hoặc 1 → ép lên 2.
        if (maxDiem > 100) maxDiem = 100;

        // Only MtText and Khong are accepted; any other annotation kind falls back to MtText.
        LoaiChuThichQLeader lc = LoaiChuThich is LoaiChuThichQLeader.MtText or LoaiChuThichQLeader.Khong ? LoaiChuThich : LoaiChuThichQLeader.MtText;
        DungLaiChuThichQLeader dl = DungLai; string dlText = ChuDungLai ?? "";
        // Reusing the current annotation with empty text makes no sense, so it drops to Khong. The
        // next line then clears the text whenever the mode is not HienTai.
        if (dl == DungLaiChuThichQLeader.HienTai && dlText.Length == 0) dl = DungLaiChuThichQLeader.Khong;
        if (dl != DungLaiChuThichQLeader.HienTai) dlText = "";

        var x = new ThietLapQLeader
        {
            KieuMuiTen = Enum.IsDefined(KieuMuiTen) ? KieuMuiTen : DimArrowheadKind.Closed,
            CoMuiTenMm = coMui,
            SoDiemToiDa = maxDiem,
            GocDoanDau = Enum.IsDefined(GocDoanDau) ? GocDoanDau : RangBuocGocQLeader.Tu,
            GocDoanHai = Enum.IsDefined(GocDoanHai) ? GocDoanHai : RangBuocGocQLeader.Tu,
            LoaiChuThich = lc,
            HoiBeRong = HoiBeRong,
            DungLai = dl,
            ChuDungLai = dlText,
        };
        // The range check depends on the enum order from TrenNganDau to VanBan. Out-of-range
        // values fall back to the same defaults as the property initializers.
        x.GanChuTrai = GanChuTrai is >= DiemGanChuDuongDan.TrenNganDau and <= DiemGanChuDuongDan.VanBan
            ? GanChuTrai : DiemGanChuDuongDan.GiuaDongCuoi;
        x.GanChuPhai = GanChuPhai is >= DiemGanChuDuongDan.TrenNganDau and <= DiemGanChuDuongDan.VanBan
            ? GanChuPhai : DiemGanChuDuongDan.GiuaDongDau;
        x.GachChan = GachChan;
        return x;
    }

    /// <summary>
    /// Ràng buộc góc. <see cref="RangBuocGocQLeader.Tu"/> → điểm thô.
    /// <see cref="RangBuocGocQLeader.NamNgang"/> giữ <c>x</c> của p, đặt <c>y = goc.Y</c>; còn lại làm tròn hướng
    /// goc→p về bội của bước góc (Do90, Do45, Do30, còn lại 15°) rồi chiếu p lên tia đó.
    /// </summary>
    public static Vec2 RangBuoc(RangBuocGocQLeader kieu, Vec2 goc, Vec2 p)
    {
        if (kieu == RangBuocGocQLeader.Tu) return p;
        // Non-finite coordinates are returned untouched rather than snapped.
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(goc.X) || !double.IsFinite(goc.Y)) return p;
        double dx = p.X - goc.X, dy = p.Y - goc.Y;
        // A point on the base point has no direction to round, so it is returned as is.
        if (dx == 0 && dy == 0) return p;

        // For example, base (0,0) and p (3,4) give (3,0).
        if (kieu == RangBuocGocQLeader.NamNgang) return new Vec2(p.X, goc.Y);

        double buoc = kieu switch { RangBuocGocQLeader.Do90 => 90, RangBuocGocQLeader.Do45 => 45, RangBuocGocQLeader.Do30 => 30, _ => 15 } * Math.PI / 180;
        // This rounds the direction to the nearest multiple of the step. With Do45 and dx=3, dy=4,
        // atan2 is about 53.13°, which is about 1.18 steps, so it rounds to 45°.
        double atan = Math.Round(Math.Atan2(dy, dx) / buoc) * buoc;
        double cos = Math.Cos(atan), sin = Math.Sin(atan);
        // Near-zero cos or sin are forced to exactly zero so axis-aligned results carry no
        // floating-point residue.
        if (Math.Abs(cos) < 1e-12) cos = 0;
        if (Math.Abs(sin) < 1e-12) sin = 0;
        // With 45°, cos = sin ≈ 0.7071, so dor ≈ (3+4)·0.7071 ≈ 4.95 and the result is (3.5, 3.5).
        double dor = dx * cos + dy * sin; // chiếu p−goc lên hướng tia
        return new Vec2(goc.X + dor * cos, goc.Y + dor * sin);
    }
}

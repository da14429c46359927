using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Form-state thuần cho hộp thoại DSETTINGS (bắt điểm, theo dõi cực, snap và lưới, nhập động): đọc từ
/// <see cref="DraftingSettings"/>, kiểm tra các ô chữ, rồi ghi lại. Các ô số giữ dạng chữ như người dùng gõ.
/// </summary>
public sealed class DraftingSettingsForm
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Bắt điểm và theo dõi.
    public bool BatDiemBat { get; set; }
    public bool BamDiemTheoDoiBat { get; set; }
    public OsnapMode KieuBat { get; set; }

    // Theo dõi cực (POLARANG, POLARMODE, POLARADDANG).
    public bool PolarBat { get; set; }
    public double BuocGoc { get; set; }
    public bool GocPhuBat { get; set; }
    public List<string> GocPhu { get; set; } = new();
    public bool BamTheoMoiGocPolar { get; set; }
    public bool GocTuongDoi { get; set; }

    // Snap và lưới.
    public bool SnapBat { get; set; }
    public string SnapX { get; set; } = "";
    public string SnapY { get; set; } = "";
    public bool XYBang { get; set; }
    public string KhoangCuc { get; set; } = "";
    public bool PolarSnap { get; set; }
    public bool SnapDangIso { get; set; }
    public bool LuoiBat { get; set; }
    public string BuocLuoi { get; set; } = "";
    public string BuocLuoiY { get; set; } = "";
    public string ChinhMoi { get; set; } = "";
    public bool LuoiThichUng { get; set; }
    public bool LuoiCham { get; set; }
    public bool LuoiChiaNho { get; set; }
    public bool LuoiNgoaiGioiHan { get; set; }

    // Nhập động (DYNMODE, DYNPIFORMAT, DYNPICOORDS, DYNPIVIS, DYNDIVIS) và tooltip.
    public bool NhapConTroBat { get; set; }
    public bool NhapKichThuocBat { get; set; }
    public bool GoiYGanConTroBat { get; set; }
    public bool DinhDangDecac { get; set; }
    public bool ToaDoTuyetDoi { get; set; }
    public int HienConTro { get; set; } = 1;
    public int SoODim { get; set; } = 1;
    public int TooltipCo { get; set; }
    public int TooltipTrongSuot { get; set; }
    /// <summary>Áp diện mạo cho mọi tooltip soạn vẽ; chỉ là lựa chọn của hộp thoại, không có biến lưu.</summary>
    public bool TooltipMoiThu { get; set; } = true;
    public int TooltipMauNen { get; set; } = -1;
    public int TooltipMauChu { get; set; } = -1;

    private static string Chu(double v) => v.ToString("0.####", Inv);

    public static DraftingSettingsForm Doc(DraftingSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        return new DraftingSettingsForm
        {
            BatDiemBat = s.OsnapEnabled,
            BamDiemTheoDoiBat = s.Otrack,
            KieuBat = s.OsnapModes,
            PolarBat = s.Polar,
            BuocGoc = s.PolarIncrementDeg,
            GocPhuBat = (s.PolarMode & 0x04) != 0,
            GocPhu = s.PolaraddangAngles.Select(Chu).ToList(),
            BamTheoMoiGocPolar = (s.PolarMode & 0x02) != 0,
            GocTuongDoi = (s.PolarMode & 0x01) != 0,
            SnapBat = s.SnapToGrid,
            SnapX = Chu(s.SnapUnitX),
            SnapY = Chu(s.SnapUnitY),
            XYBang = s.SnapUnitX == s.SnapUnitY,
            KhoangCuc = Chu(s.PolarDist),
            PolarSnap = s.SnapPolarType,
            SnapDangIso = s.SnapIsometric,
            LuoiBat = s.ShowGrid,
            BuocLuoi = Chu(s.GridUnitX),
            BuocLuoiY = Chu(s.GridUnitY),
            ChinhMoi = s.GridMajorInterval.ToString(Inv),
            LuoiThichUng = s.GridAdaptive,
            LuoiCham = (s.GridstyleCount & 1) != 0,
            LuoiChiaNho = s.GridSubdivide,
            LuoiNgoaiGioiHan = !s.GridRestrictToLimits,
            NhapConTroBat = (s.DynMode & 1) != 0,
            NhapKichThuocBat = (s.DynMode & 2) != 0,
            GoiYGanConTroBat = s.TooltipEnabled != 0,
            DinhDangDecac = s.DynpiformatCount == 1,
            ToaDoTuyetDoi = s.DynpicoordsCount == 1,
            HienConTro = s.DynpivisCount,
            SoODim = s.DyndivisCount,
            TooltipCo = s.TooltipsizeCount,
            TooltipTrongSuot = s.TooltiptransparencyCount,
            TooltipMauNen = s.TooltipBackAci,
            TooltipMauChu = s.TooltipTextAci,
        };
    }

    private static bool SoDuong(string? t) => NumberInput.TryParsePositive(t, out var v) && v <= 1_000_000;

    /// <summary>Tên các ô chữ sai, theo thứ tự trên hộp thoại.</summary>
    public IReadOnlyList<string> KiemTra()
    {
        var loi = new List<string>();
        if (!SoDuong(SnapX)) loi.Add(nameof(SnapX));
        if (!XYBang && !SoDuong(SnapY)) loi.Add(nameof(SnapY));
        if (!NumberInput.TryParse(KhoangCuc, out var kc) || !double.IsFinite(kc) || kc < 0) loi.Add(nameof(KhoangCuc));
        if (!SoDuong(BuocLuoi)) loi.Add(nameof(BuocLuoi));
        if (!SoDuong(BuocLuoiY)) loi.Add(nameof(BuocLuoiY));
        if (!int.TryParse(ChinhMoi.Trim(), NumberStyles.Integer, Inv, out var cm) || cm is < 1 or > 100) loi.Add(nameof(ChinhMoi));
        if (GocPhu.Count > DraftingSettings.PolaraddangMaxAngles
            || GocPhu.Any(g => !NumberInput.TryParse(g, out var a) || !(a > 0 && a < 360)))
            loi.Add(nameof(GocPhu));
        return loi;
    }

    /// <summary>Ghi vào <paramref name="s"/>; không ghi gì và trả false khi có ô sai.</summary>
    public bool GhiVao(DraftingSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        if (KiemTra().Count > 0) return false;
        double So(string t) { NumberInput.TryParse(t, out var v); return v; }
        int Bit(int v, int bit, bool bat) => bat ? v | bit : v & ~bit;

        s.OsnapEnabled = BatDiemBat;
        s.Otrack = BamDiemTheoDoiBat;
        s.OsnapModes = KieuBat;
        s.Polar = PolarBat;
        if (BuocGoc > 0 && double.IsFinite(BuocGoc)) s.PolarIncrementDeg = BuocGoc;
        s.PolaraddangPath = string.Join(";", GocPhu.Select(g => Chu(So(g))));
        s.PolarMode = Bit(Bit(Bit(s.PolarMode, 0x04, GocPhuBat), 0x02, BamTheoMoiGocPolar), 0x01, GocTuongDoi);
        s.SnapToGrid = SnapBat;
        s.SnapUnitX = So(SnapX);
        s.SnapUnitY = XYBang ? s.SnapUnitX : So(SnapY);
        s.PolarDist = So(KhoangCuc);
        s.SnaptypeCount = PolarSnap ? 1 : 0;
        s.SnapstylCount = SnapDangIso ? 1 : 0;
        s.ShowGrid = LuoiBat;
        s.GridUnitX = So(BuocLuoi);
        s.GridUnitY = So(BuocLuoiY);
        s.GridmajorCount = int.Parse(ChinhMoi.Trim(), Inv);
        s.GriddisplayCount = Bit(Bit(s.GriddisplayCount, 0x2, LuoiThichUng), 0x1, !LuoiNgoaiGioiHan);
        s.GridstyleCount = Bit(s.GridstyleCount, 1, LuoiCham);
        s.GridSubdivide = LuoiChiaNho;
        s.DynMode = (NhapConTroBat ? 1 : 0) | (NhapKichThuocBat ? 2 : 0);
        s.TooltipEnabled = GoiYGanConTroBat ? 1 : 0;
        s.DynpiformatCount = DinhDangDecac ? 1 : 0;
        s.DynpicoordsCount = ToaDoTuyetDoi ? 1 : 0;
        s.DynpivisCount = HienConTro;
        s.DyndivisCount = SoODim;
        s.TooltipsizeCount = TooltipCo;
        s.TooltiptransparencyCount = TooltipTrongSuot;
        s.TooltipBackAci = TooltipMauNen;
        s.TooltipTextAci = TooltipMauChu;
        return true;
    }
}

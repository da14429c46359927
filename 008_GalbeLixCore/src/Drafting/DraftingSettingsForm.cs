using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Form-state thuần cho DSETTINGS (4 thẻ Snap&amp;Grid, Polar Tracking, Object Snap, Dynamic Input):
/// đọc từ <see cref="DraftingSettings"/>, kiểm tra các ô số, rồi ghi lại. Ô số giữ dạng chuỗi để
/// chữ gõ sai còn nằm trong form cho <see cref="KiemTra"/> báo.
/// </summary>
public sealed class DraftingSettingsForm
{
    /// <summary>GRIDMAJOR: 1–100.</summary>
    public const int ChinhMoiToiDa = 100;

    public bool BatDiemBat { get; set; }
    public bool BamDiemTheoDoiBat { get; set; }
    public OsnapMode KieuBat { get; set; }

    public bool PolarBat { get; set; }
    public double BuocGoc { get; set; }
    public bool GocPhuBat { get; set; }
    public List<string> GocPhu { get; set; } = new();
    /// <summary>POLARMODE 0x02: bám theo mọi góc polar (tắt = chỉ trực giao).</summary>
    public bool BamTheoMoiGocPolar { get; set; }
    /// <summary>POLARMODE 0x01: góc so với đoạn vừa vẽ.</summary>
    public bool GocTuongDoi { get; set; }

    public bool SnapBat { get; set; }
    public string SnapX { get; set; } = "";
    public string SnapY { get; set; } = "";
    /// <summary>Bước Y lấy theo X khi ghi (cả snap lẫn lưới).</summary>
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
    /// <summary>Ngược với GRIDDISPLAY 0x01 (giới hạn lưới trong LIMITS).</summary>
    public bool LuoiNgoaiGioiHan { get; set; }

    /// <summary>DYNMODE 0x01 / 0x02.</summary>
    public bool NhapConTroBat { get; set; }
    public bool NhapKichThuocBat { get; set; }
    /// <summary>DYNPROMPT.</summary>
    public bool GoiYGanConTroBat { get; set; }
    /// <summary>DYNPIFORMAT 1 = Đề-các, 0 = cực.</summary>
    public bool DinhDangDecac { get; set; }
    /// <summary>DYNPICOORDS 1 = tuyệt đối, 0 = tương đối.</summary>
    public bool ToaDoTuyetDoi { get; set; }
    /// <summary>DYNPIVIS.</summary>
    public int HienConTro { get; set; }
    /// <summary>DYNDIVIS.</summary>
    public int SoODim { get; set; }
    public int TooltipCo { get; set; }
    public int TooltipTrongSuot { get; set; }
    /// <summary>DYNTOOLTIPS 1: áp cho mọi tooltip vẽ, 0: chỉ tooltip Dynamic Input.</summary>
    public bool TooltipMoiThu { get; set; }
    /// <summary>ACI 1–255, -1 = chưa chọn.</summary>
    public int TooltipMauNen { get; set; }
    public int TooltipMauChu { get; set; }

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
            GocTuongDoi = s.PolarRelative,
            SnapBat = s.SnapToGrid,
            SnapX = Chu(s.SnapUnitX),
            SnapY = Chu(s.SnapUnitY),
            XYBang = s.SnapUnitX == s.SnapUnitY && s.GridUnitX == s.GridUnitY,
            KhoangCuc = Chu(s.PolarDist),
            PolarSnap = s.SnapPolarType,
            SnapDangIso = s.SnapIsometric,
            LuoiBat = s.ShowGrid,
            BuocLuoi = Chu(s.GridUnitX),
            BuocLuoiY = Chu(s.GridUnitY),
            ChinhMoi = s.GridMajorInterval.ToString(CultureInfo.InvariantCulture),
            LuoiThichUng = s.GridAdaptive,
            LuoiCham = (s.GridstyleCount & 0x01) != 0,
            LuoiChiaNho = s.GridSubdivide,
            LuoiNgoaiGioiHan = !s.GridRestrictToLimits,
            NhapConTroBat = (s.DynMode & 0x01) != 0,
            NhapKichThuocBat = (s.DynMode & 0x02) != 0,
            GoiYGanConTroBat = s.DynPrompt == 1,
            DinhDangDecac = s.DynpiformatCount == 1,
            ToaDoTuyetDoi = s.DynpicoordsCount == 1,
            HienConTro = s.DynpivisCount,
            SoODim = s.DyndivisCount,
            TooltipCo = s.TooltipsizeCount,
            TooltipTrongSuot = s.TooltiptransparencyCount,
            TooltipMoiThu = s.DyntooltipsCount == 1,
            TooltipMauNen = s.TooltipBackAci,
            TooltipMauChu = s.TooltipTextAci,
        };
    }

    /// <summary>Tên các trường lỗi, theo thứ tự kiểm tra (thẻ Snap&amp;Grid trước, góc phụ sau).</summary>
    public IReadOnlyList<string> KiemTra()
    {
        var loi = new List<string>();
        if (!NumberInput.TryParsePositive(SnapX, out _)) loi.Add("SnapX");
        if (!XYBang && !NumberInput.TryParsePositive(SnapY, out _)) loi.Add("SnapY");
        // POLARDIST 0 is allowed: polar snap then steps by Snap X.
        if (!NumberInput.TryParse(KhoangCuc, out var kc) || !double.IsFinite(kc) || kc < 0) loi.Add("KhoangCuc");
        if (!NumberInput.TryParsePositive(BuocLuoi, out _)) loi.Add("BuocLuoi");
        if (!XYBang && !NumberInput.TryParsePositive(BuocLuoiY, out _)) loi.Add("BuocLuoiY");
        if (!int.TryParse(ChinhMoi?.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var cm)
            || cm < 1 || cm > ChinhMoiToiDa) loi.Add("ChinhMoi");
        // Blank rows (a New row never typed in) are skipped; any other row must be an angle
        // strictly between 0 and 360, the range PolaraddangAngles keeps.
        var goc = GocPhu.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();
        if (goc.Count > DraftingSettings.PolaraddangMaxAngles
            || goc.Any(g => !NumberInput.TryParse(g, out var a) || !(a > 0 && a < 360))) loi.Add("GocPhu");
        return loi;
    }

    /// <summary>Ghi vào <see cref="DraftingSettings"/>; trả <see langword="false"/> và không ghi gì nếu có lỗi.</summary>
    public bool GhiVao(DraftingSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        if (KiemTra().Count > 0) return false;
        NumberInput.TryParse(SnapX, out var snapX);
        NumberInput.TryParse(XYBang ? SnapX : SnapY, out var snapY);
        NumberInput.TryParse(BuocLuoi, out var luoiX);
        NumberInput.TryParse(XYBang ? BuocLuoi : BuocLuoiY, out var luoiY);
        NumberInput.TryParse(KhoangCuc, out var khoangCuc);

        s.OsnapEnabled = BatDiemBat;
        s.Otrack = BamDiemTheoDoiBat;
        s.OsnapModes = KieuBat;
        s.Polar = PolarBat;
        // A zero increment (nothing chosen) is stored as is; PolarTrackAngles falls back to 90°.
        s.PolarIncrementDeg = BuocGoc;
        s.PolaraddangPath = string.Join(";", GocPhu.Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => { NumberInput.TryParse(g, out var a); return Chu(a); }));
        // Bit 0x08 (acquire by Shift) belongs to Options and is kept.
        s.PolarMode = (s.PolarMode & 0x08) | (GocTuongDoi ? 0x01 : 0) | (BamTheoMoiGocPolar ? 0x02 : 0)
                      | (GocPhuBat ? 0x04 : 0);
        s.SnapToGrid = SnapBat;
        s.SnapUnitX = snapX;
        s.SnapUnitY = snapY;
        s.PolarDist = khoangCuc;
        s.SnaptypeCount = PolarSnap ? 1 : 0;
        s.SnapstylCount = SnapDangIso ? 1 : 0;
        s.ShowGrid = LuoiBat;
        s.GridUnitX = luoiX;
        s.GridUnitY = luoiY;
        s.GridmajorCount = int.Parse(ChinhMoi.Trim(), CultureInfo.InvariantCulture);
        s.GriddisplayCount = (LuoiThichUng ? 0x02 : 0) | (LuoiNgoaiGioiHan ? 0 : 0x01);
        s.GridSubdivide = LuoiChiaNho;
        s.GridstyleCount = LuoiCham ? s.GridstyleCount | 0x01 : s.GridstyleCount & ~0x01;
        s.DynMode = (NhapConTroBat ? 0x01 : 0) | (NhapKichThuocBat ? 0x02 : 0);
        s.DynPrompt = GoiYGanConTroBat ? 1 : 0;
        s.DynpiformatCount = DinhDangDecac ? 1 : 0;
        s.DynpicoordsCount = ToaDoTuyetDoi ? 1 : 0;
        s.DynpivisCount = HienConTro;
        s.DyndivisCount = SoODim;
        s.TooltipsizeCount = TooltipCo;
        s.TooltiptransparencyCount = TooltipTrongSuot;
        s.DyntooltipsCount = TooltipMoiThu ? 1 : 0;
        s.TooltipBackAci = TooltipMauNen;
        s.TooltipTextAci = TooltipMauChu;
        return true;
    }

    /// <summary>"R" giữ nguyên giá trị double khi đọc lại; dấu '.' cố định.</summary>
    private static string Chu(double v) => v.ToString("R", CultureInfo.InvariantCulture);
}

/*
 * Holds the OPTIONS dialog as plain editable properties. Doc fills them from DraftingSettings,
 * KiemTra checks the text fields, and GhiVao writes them back. Doc and each successful GhiVao
 * store a copy of the form in _goc. GhiVao compares every field with that copy and writes only the
 * fields that differ, so settings the user never touched keep their current values. Numeric
 * entries stay as strings until KiemTra accepts them, which is why the int.Parse calls in GhiVao
 * run only on text that has already been checked. A form made with new has no copy, so GhiVao
 * first reads a baseline from the settings it is given.
 */
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Form-state thuần cho OPTIONS: đọc từ <see cref="DraftingSettings"/>, kiểm tra, rồi chỉ ghi
/// những trường đã đổi so với snapshot gốc <see cref="_goc"/>, để Doc→Ghi không đổi gì trên settings không chạm tới.
/// </summary>
public sealed class OptionsForm
{
    /// <summary>Khẩu độ bắt điểm (APERTURE).</summary>
    public const int KhauDoToiThieu = 1;

    /// <summary>
    /// Each ToiThieu/ToiDa pair is an inclusive range: Doc clamps into it, and KiemTra rejects text
    /// outside it.
    /// </summary>
    public const int KhauDoToiDa = 50;

    /// <summary>AUTOSNAPMARKERSIZE.</summary>
    public const int CoDauBatToiThieu = 1;

    public const int CoDauBatToiDa = 32;

    /// <summary>PICKBOX.</summary>
    public const int OBatVatToiThieu = 1;

    public const int OBatVatToiDa = 50;

    /// <summary>GRIPSIZE.</summary>
    public const int CoGripToiThieu = 1;

    public const int CoGripToiDa = 32;

    /// <summary>CURSORSIZE.</summary>
    public const int CoConTroToiThieu = 1;

    public const int CoConTroToiDa = 100;

    /// <summary>VIEWRES.</summary>
    public const int MinVongTronToiThieu = 1;

    public const int MinVongTronToiDa = 20000;

    /// <summary>XFADECTL.</summary>
    public const int MoSuaTaiChoToiThieu = 0;

    /// <summary>
    /// The range starts at 0 here, unlike the other ranges, so "0" is accepted for XFADECTL.
    /// </summary>
    public const int MoSuaTaiChoToiDa = 90;

    /// <summary>SAVETIME (phút).</summary>
    public const int TuLuuToiDa = 1440;

    /// <summary>RGB24 của nền tối (Dark/Black).</summary>
    public const int NenToiRgb = 1975851;

    /// <summary>
    /// Doc maps any right-click value other than exactly this string, compared case-sensitively, to
    /// ChuotPhaiTrinhDon.
    /// </summary>
    public const string ChuotPhaiEnter = "Enter";

    public const string ChuotPhaiTrinhDon = "ContextMenu";

    /// <summary>
    /// Mirrors bit 1 of AutoSnap; GhiVao sets or clears only that bit.
    /// </summary>
    public bool DauBat { get; set; }

    public bool NamCham { get; set; }

    public bool ChuKieuBat { get; set; }

    /// <summary>
    /// True whenever ApBox is nonzero; written back as 1 or 0.
    /// </summary>
    public bool OApBox { get; set; }

    /// <summary>Màu điểm bắt (AUTOSNAPMARKERRGB), 24-bit.</summary>
    public int MauDauBat { get; set; }

    public int CoDauBat { get; set; }

    public int KhauDo { get; set; }

    /// <summary>Bỏ qua hatch khi bắt điểm (ngược với <c>OsnaphatchEnabled</c>).</summary>
    public bool BoQuaHatch { get; set; }

    public bool VectorCuc { get; set; }

    public bool VectorToanMan { get; set; }

    public bool ChuTheoDoi { get; set; }

    public bool BatDiemKhiGiuShift { get; set; }

    public int OBatVat { get; set; }

    public bool ChonTruoc { get; set; }

    /// <summary>
    /// Stored as the inverse of PickAdd, both when read and when written.
    /// </summary>
    public bool ShiftDeThem { get; set; }

    /// <summary>
    /// Mirrors only bit 1 of PickStyle; GhiVao keeps the other bits.
    /// </summary>
    public bool NhomDoiTuong { get; set; }

    public bool KhungChonNgam { get; set; }

    public bool KeoLasso { get; set; }

    public int CoGrip { get; set; }

    /// <summary>
    /// Read as Grips != 0 and written back as GripsMode.Always or GripsMode.Hide.
    /// </summary>
    public bool HienGrip { get; set; }

    public bool GripTrongKhoi { get; set; }

    /// <summary>Giới hạn số đối tượng hiện grip (GRIPOBJLIMIT), dạng chuỗi người dùng nhập.</summary>
    public string GioiHanGrip { get; set; } = "";

    public int MauGripNen { get; set; }

    public int MauGripVien { get; set; }

    /// <summary>
    /// Kept as text so KiemTra can reject entries such as "0", "abc" or "5.5" before anything is
    /// parsed.
    /// </summary>
    public string CoConTro { get; set; } = "";

    public string DoMinVongTron { get; set; } = "";

    public bool TamDac { get; set; }

    public bool ChiKhungChu { get; set; }

    public string MoSuaTaiCho { get; set; } = "";

    public bool HienTheFile { get; set; }

    public bool HienTheLayout { get; set; }

    /// <summary>
    /// Nullable; null is copied through to the settings as it is.
    /// </summary>
    public int? MauChuThap { get; set; }

    public int? MauDuongDo { get; set; }

    public int? MauLuoi { get; set; }

    public bool DungHopThoaiTep { get; set; }

    public string TuLuuPhut { get; set; } = "";

    public string MauNen { get; set; } = "";

    public string ChuotPhai { get; set; } = ChuotPhaiTrinhDon;

    public string CaoTuongMacDinh { get; set; } = "";

    public string CaoChuGhiChu { get; set; } = "";

    public string TepAlias { get; set; } = "";

    public string ThuMucTuLuu { get; set; } = "";

    /// <summary><b>Trạng thái Revert</b> — snapshot sau khi Doc/Ghi thành công; chỉ trường khác snapshot mới được ghi.</summary>
    private OptionsForm? _goc;

    /// <summary>
    /// caoChuGhiChu and chuotPhai are app-level values that DraftingSettings does not hold, so the
    /// caller passes them in.
    /// </summary>
    public static OptionsForm Doc(
        DraftingSettings s, double caoChuGhiChu = 250, string chuotPhai = ChuotPhaiTrinhDon)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Values are normalised on read. SnapApertureMm 7.6 rounds to 8 and 60.2 clamps to 50. The
        // marker colour loses its top byte. A blank BackgroundColor becomes "Dark".
        var f = new OptionsForm
        {
            DauBat = (s.AutoSnap & 1) != 0,
            NamCham = s.AutoSnapMagnet,
            ChuKieuBat = s.AutoSnapTooltip,
            OApBox = s.ApBox != 0,
            MauDauBat = s.AutoSnapMarkerRgb & 0xFFFFFF,
            CoDauBat = Math.Clamp(s.AutosnapmarkersizeCount, CoDauBatToiThieu, CoDauBatToiDa),
            KhauDo = (int)Math.Clamp(Math.Round(s.SnapApertureMm), KhauDoToiThieu, KhauDoToiDa),
            BoQuaHatch = s.OsnaphatchEnabled == 0,
            VectorCuc = s.AutoTrackPolarVector,
            VectorToanMan = s.AutoTrackFullScreen,
            ChuTheoDoi = s.AutoTrackTooltip,
            BatDiemKhiGiuShift = s.AcquireByShift,
            OBatVat = Math.Clamp(s.PickBox, OBatVatToiThieu, OBatVatToiDa),
            ChonTruoc = s.PickFirst,
            ShiftDeThem = !s.PickAdd,
            NhomDoiTuong = (s.PickStyle & 1) != 0,
            KhungChonNgam = s.PickAuto,
            KeoLasso = s.PickDrag,
            CoGrip = Math.Clamp(s.GripSize, CoGripToiThieu, CoGripToiDa),
            HienGrip = s.Grips != 0,
            GripTrongKhoi = s.GripBlock,
            GioiHanGrip = So(s.GripobjlimitCount),
            MauGripNen = s.GripColor,
            MauGripVien = s.GripHot,
            CoConTro = So(s.CursorSize),
            DoMinVongTron = So(s.ViewRes),
            TamDac = s.FillMode,
            ChiKhungChu = s.QText,
            MoSuaTaiCho = So(s.XFadeCtl),
            HienTheFile = s.FiletabCount != 0,
            HienTheLayout = s.ShowLayoutTabs,
            MauNen = string.IsNullOrWhiteSpace(s.BackgroundColor) ? "Dark" : s.BackgroundColor.Trim(),
            MauChuThap = s.CrosshairRgb,
            MauDuongDo = s.TrackVectorRgb,
            MauLuoi = s.GridRgb,
            DungHopThoaiTep = s.FileDia,
            TuLuuPhut = So(s.SaveTime),
            ChuotPhai = chuotPhai == ChuotPhaiEnter ? ChuotPhaiEnter : ChuotPhaiTrinhDon,
            CaoTuongMacDinh = Chu(s.Display.DefaultWallHeightMm),
            CaoChuGhiChu = Chu(caoChuGhiChu),
            TepAlias = s.PgpPath ?? "",
            ThuMucTuLuu = s.RecoveryFolder ?? "",
        };
        // A shallow copy is enough because every field is a value type, a nullable value or an
        // immutable string.
        f._goc = (OptionsForm)f.MemberwiseClone();
        f._goc._goc = null;
        return f;
    }

    /// <summary>Tên các trường lỗi, theo thứ tự kiểm tra.</summary>
    public IReadOnlyList<string> KiemTra()
    {
        // Names are added in check order, so an empty list means GhiVao may write. CoConTro "100"
        // passes, " 101" fails the range check, and "+5" passes because a leading sign is allowed.
        var loi = new List<string>();
        if (!SoEvrofenTrong(CoConTro, CoConTroToiThieu, CoConTroToiDa, out _)) loi.Add("CoConTro");
        if (!SoEvrofenTrong(DoMinVongTron, MinVongTronToiThieu, MinVongTronToiDa, out _)) loi.Add("DoMinVongTron");
        if (!SoEvrofenTrong(MoSuaTaiCho, MoSuaTaiChoToiThieu, MoSuaTaiChoToiDa, out _)) loi.Add("MoSuaTaiCho");
        // Any positive int is accepted here; "0" and negative values fail.
        if (!SoEvrofenTrong(GioiHanGrip, 1, int.MaxValue, out _)) loi.Add("GioiHanGrip");
        if (!SoEvrofenTrong(TuLuuPhut, 0, TuLuuToiDa, out _)) loi.Add("TuLuuPhut");
        if (!NumberInput.TryParsePositive(CaoTuongMacDinh, out var cao) || cao > 1_000_000) loi.Add("CaoTuongMacDinh");
        if (!NumberInput.TryParsePositive(CaoChuGhiChu, out var chu) || chu > 1_000_000) loi.Add("CaoChuGhiChu");
        if (!DuongDanHopLe(TepAlias)) loi.Add("TepAlias");
        if (!DuongDanHopLe(ThuMucTuLuu)) loi.Add("ThuMucTuLuu");
        // GiaiMauNen returning null means the name was not recognised.
        if (GiaiMauNen(MauNen) is null) loi.Add("MauNen");
        return loi;
    }

    /// <summary>Ghi vào <see cref="DraftingSettings"/>; trả <see langword="false"/> nếu có lỗi.
    /// <paramref name="app"/>: phần thiết lập ứng dụng nằm ngoài <see cref="DraftingSettings"/>.</summary>
    public bool GhiVao(DraftingSettings s, AppGhi? app = null)
    {
        ArgumentNullException.ThrowIfNull(s);
        // On any error nothing is written and the snapshot is left unchanged, so a later call
        // still compares against the last good state.
        if (KiemTra().Count > 0) return false;
        // This fallback baseline uses Doc's default note height and right-click values, not the
        // values the caller last showed.
        var goc = _goc ?? Doc(s);

        // BitDoi returns when the old and new values match, so this unconditional call touches
        // AutoSnap only when DauBat changed.
        BitDoi(s, goc.DauBat, DauBat, 1);
        if (goc.ChuKieuBat != ChuKieuBat) BitDoi(s, goc.ChuKieuBat, ChuKieuBat, 2);
        if (goc.NamCham != NamCham) s.AutoSnapMagnet = NamCham;
        if (goc.OApBox != OApBox) s.ApBox = OApBox ? 1 : 0;
        if (goc.MauDauBat != MauDauBat) s.AutoSnapMarkerRgb = MauDauBat & 0xFFFFFF;
        // The LastRun flag is set together with the count, for both AUTOSNAPMARKERSIZE here and
        // GRIPOBJLIMIT and the file-tab pair below.
        if (goc.CoDauBat != CoDauBat)
        {
            s.AutosnapmarkersizeCount = CoDauBat;
            s.AutosnapmarkersizeLastRun = true;
        }
        if (goc.KhauDo != KhauDo) s.SnapApertureMm = KhauDo;
        if (goc.BoQuaHatch != BoQuaHatch) s.OsnaphatchEnabled = BoQuaHatch ? 0 : 1;
        if (goc.VectorCuc != VectorCuc) s.AutoTrackPolarVector = VectorCuc;
        if (goc.VectorToanMan != VectorToanMan) s.AutoTrackFullScreen = VectorToanMan;
        if (goc.ChuTheoDoi != ChuTheoDoi) s.AutoTrackTooltip = ChuTheoDoi;
        if (goc.BatDiemKhiGiuShift != BatDiemKhiGiuShift) s.AcquireByShift = BatDiemKhiGiuShift;
        if (goc.OBatVat != OBatVat) s.PickBox = OBatVat;
        if (goc.ChonTruoc != ChonTruoc) s.PickFirst = ChonTruoc;
        if (goc.ShiftDeThem != ShiftDeThem) s.PickAdd = !ShiftDeThem;
        if (goc.NhomDoiTuong != NhomDoiTuong)
            s.PickStyle = NhomDoiTuong ? s.PickStyle | 1 : s.PickStyle & ~1;
        if (goc.KhungChonNgam != KhungChonNgam) s.PickAuto = KhungChonNgam;
        if (goc.KeoLasso != KeoLasso) s.PickDrag = KeoLasso;
        if (goc.CoGrip != CoGrip) s.GripSize = CoGrip;
        if (goc.HienGrip != HienGrip) s.Grips = HienGrip ? GripsMode.Always : GripsMode.Hide;
        if (goc.GripTrongKhoi != GripTrongKhoi) s.GripBlock = GripTrongKhoi;
        // Text is compared with ordinal equality, so "5" changed to " 5" still causes a write even
        // though the number is the same.
        if (goc.GioiHanGrip != GioiHanGrip)
        {
            // Parsing here follows a successful KiemTra, which already checked this text as a
            // positive int.
            s.GripobjlimitCount = int.Parse(GioiHanGrip.Trim(), CultureInfo.InvariantCulture);
            s.GripobjlimitLastRun = true;
        }
        if (goc.MauGripNen != MauGripNen) s.GripColor = MauGripNen;
        if (goc.MauGripVien != MauGripVien) s.GripHot = MauGripVien;
        if (goc.CoConTro != CoConTro) s.CursorSize = int.Parse(CoConTro.Trim(), CultureInfo.InvariantCulture);
        if (goc.DoMinVongTron != DoMinVongTron) s.ViewRes = int.Parse(DoMinVongTron.Trim(), CultureInfo.InvariantCulture);
        if (goc.TamDac != TamDac) s.FillMode = TamDac;
        if (goc.ChiKhungChu != ChiKhungChu) s.QText = ChiKhungChu;
        if (goc.MoSuaTaiCho != MoSuaTaiCho) s.XFadeCtl = int.Parse(MoSuaTaiCho.Trim(), CultureInfo.InvariantCulture);
        // Both file-tab counts are set to the same 0 or 1 value.
        if (goc.HienTheFile != HienTheFile)
        {
            s.FiletabCount = HienTheFile ? 1 : 0;
            s.FiletabstateCount = HienTheFile ? 1 : 0;
            s.FiletabLastRun = true;
            s.FiletabstateLastRun = true;
        }
        if (goc.HienTheLayout != HienTheLayout) s.ShowLayoutTabs = HienTheLayout;
        if (!string.Equals(goc.MauNen, MauNen, StringComparison.Ordinal)) s.BackgroundColor = MauNen.Trim();
        if (goc.MauChuThap != MauChuThap) s.CrosshairRgb = MauChuThap;
        if (goc.MauDuongDo != MauDuongDo) s.TrackVectorRgb = MauDuongDo;
        if (goc.MauLuoi != MauLuoi) s.GridRgb = MauLuoi;
        if (goc.DungHopThoaiTep != DungHopThoaiTep) s.FileDia = DungHopThoaiTep;
        if (goc.TuLuuPhut != TuLuuPhut) s.SaveTime = int.Parse(TuLuuPhut.Trim(), CultureInfo.InvariantCulture);
        if (goc.ChuotPhai != ChuotPhai) s.RightClickMode = ChuotPhai;
        // The wall height is written only when it changed and NumberInput.TryParse accepts it;
        // otherwise the old value stays.
        if (goc.CaoTuongMacDinh != CaoTuongMacDinh && NumberInput.TryParse(CaoTuongMacDinh, out var cao))
            s.Display.DefaultWallHeightMm = cao;
        if (goc.TepAlias != TepAlias) s.PgpPath = TepAlias.Trim();
        if (goc.ThuMucTuLuu != ThuMucTuLuu) s.RecoveryFolder = ThuMucTuLuu.Trim();
        // Without app, the note height and right-click mode are not stored anywhere outside this
        // form.
        if (app is not null)
        {
            if (goc.CaoChuGhiChu != CaoChuGhiChu && NumberInput.TryParse(CaoChuGhiChu, out var chu))
                app.CaoChuGhiChuMm = chu;
            // Unlike the other fields, this is assigned on every call that receives an app,
            // whether or not it changed.
            app.ChuotPhai = ChuotPhai;
        }
        // Taking a new copy makes the next GhiVao compare against what was just written.
        _goc = (OptionsForm)MemberwiseClone();
        // Clearing the copy's own link stops each save from keeping the previous snapshot alive
        // through a growing chain.
        _goc._goc = null;
        return true;
    }

    /// <summary>Tên màu nền → RGB 24-bit: Dark/Black = <see cref="NenToiRgb"/>, Light/White = 0xFFFFFF,
    /// Gray/Grey = 0x666666, hoặc #RRGGBB (có thể kèm 2 ký tự cuối). Tên trống lấy Dark. Tên không nhận ra trả null.</summary>
    public static int? GiaiMauNen(string ten)
    {
        // A null name is treated like an empty one, and empty text gives the dark background.
        var m = (ten ?? "").Trim();
        if (m.Length == 0) return NenToiRgb;
        if (m.Equals("Black", StringComparison.OrdinalIgnoreCase)
            || m.Equals("Dark", StringComparison.OrdinalIgnoreCase))
            return NenToiRgb;
        if (m.Equals("White", StringComparison.OrdinalIgnoreCase)
            || m.Equals("Light", StringComparison.OrdinalIgnoreCase))
            return 0xFFFFFF;
        if (m.Equals("Gray", StringComparison.OrdinalIgnoreCase)
            || m.Equals("Grey", StringComparison.OrdinalIgnoreCase))
            return 0x666666;
        // "#FF8000" gives 0xFF8000. In the 9-character form only the first six hex digits are
        // read, so the last two characters are never checked.
        if ((m.Length == 7 || m.Length == 9) && m[0] == '#'
            && byte.TryParse(m.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)
            && byte.TryParse(m.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)
            && byte.TryParse(m.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
            return (r << 16) | (g << 8) | b;
        return null;
    }

    /// <summary>Chuỗi #RRGGBB chữ hoa.</summary>
    public static string ChuoiNen(int rgb) => "#" + (rgb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sets or clears one AutoSnap bit, and only when the value changed. For example, with AutoSnap
    /// 3, turning bit 2 off gives 1.
    /// </summary>
    private static void BitDoi(DraftingSettings s, bool cu, bool moi, int bit)
    {
        if (cu == moi) return;
        s.AutoSnap = moi ? s.AutoSnap | bit : s.AutoSnap & ~bit;
    }

    /// <summary>Đường dẫn hợp lệ: trống, hoặc không chứa ký tự điều khiển và <c>"&lt;&gt;|?*</c>.</summary>
    private static bool DuongDanHopLe(string duongDan)
        => string.IsNullOrWhiteSpace(duongDan) || !duongDan.Any(c => c < ' ' || "\"<>|?*".Contains(c));

    private static string So(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The "R" format parses back to the same double, so an unchanged number yields identical text
    /// and GhiVao sees no difference.
    /// </summary>
    private static string Chu(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whitespace is trimmed first. Only a leading sign is allowed, so thousands separators and
    /// decimals fail. A null string fails the parse, and v is 0 whenever the method returns false.
    /// </summary>
    private static bool SoEvrofenTrong(string? chu, int min, int max, out int v)
    {
        v = 0;
        return int.TryParse(chu?.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v)
               && v >= min && v <= max;
    }

    /// <summary>
    /// Receives the values GhiVao writes outside DraftingSettings; a property left null was not
    /// written by that call.
    /// </summary>
    public sealed class AppGhi
    {
        public double? CaoChuGhiChuMm { get; set; }
        public string? ChuotPhai { get; set; }
    }
}

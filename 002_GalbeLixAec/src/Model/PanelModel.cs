namespace GalbeLix.Aec.Model;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Một nhóm tải điện gán vào lộ: tên, công suất đặt, số lượng và <c>cos φ</c> <b>riêng</b> của nó.
/// </summary>
/// <remarks>
/// <paramref name="HeSoCongSuat"/> bằng 0 nghĩa là "không biết" và khi đó lấy hệ số của cả lộ.
/// </remarks>
public readonly record struct PanelLoadPoint(string Ten, double CongSuatDatW, int SoLuong = 1, double HeSoCongSuat = 0)
{
    /// <summary>Tổng công suất tác dụng của nhóm (W).</summary>
    public double TongW => CongSuatDatW * System.Math.Max(SoLuong, 0);

    /// <summary>Biểu kiến nhóm = tổng tác dụng ÷ <c>cos φ</c> riêng (lùi về <paramref name="cosPhiCuaLo"/>).</summary>
    public double TongVa(double cosPhiCuaLo)
    {
        // A group's own cos φ wins only when positive; for example 2 × 1000 W at 0.8 gives 2500
        // VA.
        var cos = HeSoCongSuat > 0 ? HeSoCongSuat : cosPhiCuaLo;
        // When both factors are zero or negative, the group adds 0 VA and drops out of the
        // current.
        return cos > 0 ? TongW / cos : 0;
    }
}

/// <summary>
/// Một lộ (mạch nhánh) của bảng: aptomat phụ + đường dây lấy trên đúng khối tải.
/// </summary>
public sealed class PanelCircuit
{
    /// <summary>Số hiệu lộ như in trong bảng tủ (1, 1a, 4.1…).</summary>
    public string SoHieu { get; set; } = "";
    /// <summary>Tên phụ tải của riêng lộ.</summary>
    public string TenPhuTai { get; set; } = "";
    /// <summary>Số pha độc lập cho từng lộ.</summary>
    public PanelPhase SoPha { get; set; } = PanelPhase.MotPha;
    /// <summary>Các nhóm tải đã gán vào lộ.</summary>
    public List<PanelLoadPoint> DiemTai { get; } = new();
    public double HeSoSuDung { get; set; } = 1.0;
    public double HeSoCongSuat { get; set; } = 0.85;
    /// <summary>
    /// A locked breaker replaces the suggestion and also drives the suggested cross-section.
    /// </summary>
    public double? AptomatChotA { get; set; }
    public double? TietDienChotMm2 { get; set; }
    /// <summary>
    /// Only raises the suggested section; a locked section ignores it.
    /// </summary>
    public double? TietDienToiThieuMm2 { get; set; }
    public string TuCon { get; set; }

    /// <summary>Số ruột dây của từng chặng dẫn tới lộ này.</summary>
    public IReadOnlyList<int> SoRuot { get; set; } = System.Array.Empty<int>();

    /// <summary>
    /// An empty circuit computes 0 W and 0 A, so its suggested breaker is null.
    /// </summary>
    public bool ChuaCoDiemTai => DiemTai.Count == 0;

    /// <summary>Công suất tác dụng thực sự của lộ, tổng các nhóm tải.</summary>
    public double CongSuatDatW => DiemTai.Sum(d => d.TongW);
    /// <summary>Công suất tính toán = tác dụng × hệ số sử dụng (W).</summary>
    public double CongSuatTinhToanW => CongSuatDatW * HeSoSuDung;
    /// <summary>
    /// Biểu kiến của lộ ở <b>công suất tính toán</b> = <c>Σ(P ÷ cos φ) × k_sd</c> (VA), mỗi nhóm tải dùng
    /// <c>cos φ</c> riêng hoặc lùi về hệ số của lộ.
    /// </summary>
    public double CongSuatBieuKienVa =>
        DiemTai.Sum(d => d.TongVa(HeSoCongSuat)) * HeSoSuDung;

    /// <summary>Điện áp danh định của lộ.</summary>
    public double DienApV => SoPha == PanelPhase.BaPha ? 380 : 220;

    /// <summary>Dòng tính toán: <c>I = S ÷ U</c> (một pha) hoặc <c>I = S ÷ (√3 × U)</c> (ba pha).</summary>
    public double DongTinhToanA
    {
        get
        {
            var phang = SoPha == PanelPhase.BaPha ? System.Math.Sqrt(3) * DienApV : DienApV;
            // Single phase: 2500 VA ÷ 220 V ≈ 11.36 A → 16 A. Three phase: 10000 VA ÷ (√3 × 380 ≈
            // 658.2) ≈ 15.19 A → 16 A.
            return phang > 0 ? CongSuatBieuKienVa / phang : 0;
        }
    }

    /// <summary>Lộ vượt cấp aptomat lớn nhất của bảng thương mại (63 A) và cần tách hoặc tra bảng đặc biệt.</summary>
    public bool VuotThangAptomat => DongTinhToanA > ThangThietBiDien.AptomatA[^1] + 1e-9;

    /// <summary>
    /// Aptomat của lộ: giá trị đã chốt nếu có, không có mới lấy mốc tiêu chuẩn ngay trên dòng tính toán.
    /// </summary>
    public double? AptomatA => AptomatChotA ?? AptomatDeXuatA;
    public double? AptomatDeXuatA => ThangThietBiDien.AptomatCapTren(DongTinhToanA);
    /// <summary>
    /// A locked section bypasses both the minimum and the ladder. Suggested: a 16 A breaker gives
    /// 2.5 mm², or 4 mm² with a 4 mm² minimum. It is null with no breaker or with a minimum above
    /// 16 mm².
    /// </summary>
    public double? TietDienMm2 => TietDienChotMm2 ?? TietDienDeXuatMm2;
    /// <summary>
    /// Tiết diện theo bảng: lấy theo <b>aptomat</b>, không theo dòng tính toán, rồi nâng lên ít nhất bằng
    /// tiết diện tối thiểu. Xem doc trên <see cref="ThangThietBiDien"/>.
    /// </summary>
    public double? TietDienDeXuatMm2 =>
        ThangThietBiDien.TietDienChoAptomat(AptomatA) is { } t
            ? ThangThietBiDien.TietDienCapTren(System.Math.Max(t, TietDienToiThieuMm2 ?? 0))
            : null;
}

/// <summary>Bảng tổng hợp một hoặc ba pha; dòng tính toán vẫn theo công thức chung.</summary>
public sealed class PanelBoard
{
    public string Ten { get; set; } = "";
    public PanelPhase SoPha { get; set; } = PanelPhase.BaPha;
    /// <summary>Hệ số đồng thời giữa các lộ. Mặc định giữ nguyên 1 để không tự hạ tải khi người dùng chưa nhập phân tích đồng thời.</summary>
    public double HeSoDongThoi { get; set; } = 1.0;
    /// <summary>
    /// Applied to the board's summed watts rather than per group, so board current need not equal
    /// the sum of circuit currents; zero or less counts as 1.
    /// </summary>
    public double HeSoCongSuat { get; set; } = 0.85;
    public double? AptomatTongChotA { get; set; }
    public List<PanelCircuit> Lo { get; } = new();

    /// <summary>Công suất tác dụng tổng của tủ, trước hệ số đồng thời (W).</summary>
    public double CongSuatDatW => Lo.Sum(l => l.CongSuatDatW);
    /// <summary>
    /// Tổng công suất tính toán của các lộ nhân hệ số đồng thời (W).
    /// </summary>
    public double CongSuatTinhToanW => Lo.Sum(l => l.CongSuatTinhToanW) * HeSoDongThoi;
    /// <summary>Công suất biểu kiến của tủ (VA): P ÷ <c>cos φ</c>.</summary>
    public double CongSuatBieuKienVa => CongSuatTinhToanW / (HeSoCongSuat > 0 ? HeSoCongSuat : 1);
    /// <summary>Điện áp danh định của bảng.</summary>
    public double DienApV => SoPha == PanelPhase.BaPha ? 380 : 220;
    /// <summary>Dòng tính toán của tủ (A) — đúng công thức một lộ, theo số pha.</summary>
    public double DongTinhToanA
    {
        get
        {
            var phang = SoPha == PanelPhase.BaPha ? System.Math.Sqrt(3) * DienApV : DienApV;
            return phang > 0 ? CongSuatBieuKienVa / phang : 0;
        }
    }

    /// <summary>Aptomat tổng: giá trị đã chốt nếu có, không thì mốc đề xuất.</summary>
    public double? AptomatTongA => AptomatTongChotA ?? AptomatTongDeXuatA;
    /// <summary>
    /// Null above 63 A or at zero load, which leaves the main-breaker check nothing to compare
    /// unless a value is locked.
    /// </summary>
    public double? AptomatTongDeXuatA => ThangThietBiDien.AptomatCapTren(DongTinhToanA);
}

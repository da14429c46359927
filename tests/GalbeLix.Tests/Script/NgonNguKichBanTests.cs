using GalbeLix.Core.Script;

namespace GalbeLix.Tests.Script;

public class NgonNguKichBanTests
{
    [Fact]
    public void Dinh_nghia_ham_lap_va_in_gia_tri_tinh_duoc()
    {
        var kq = new BoThongDich().Chay("""
            (định-nghĩa (bình-phương x) (* x x))
            (gán tổng 0)
            (lặp-đếm (i 1 4) (gán tổng (+ tổng (bình-phương i))))
            (in "tổng:" tổng)
            """);
        Assert.True(kq.ThanhCong, kq.Loi?.MoTa);
        Assert.Equal(new[] { "tổng: 30" }, kq.DongRa);
    }

    [Fact]
    public void Loi_cu_phap_bao_dong_va_cot()
    {
        var kq = new BoThongDich().Chay("(in 1)\n  (in (+ 1 2)");
        Assert.False(kq.ThanhCong);
        Assert.Equal(LoaiLoi.CuPhap, kq.Loi!.Loai);
        Assert.Equal(2, kq.Loi.Vi.Dong);
        Assert.Contains("dòng 2", kq.Loi.MoTa);
    }
}

namespace GalbeLix.Core.Ui;

/// <summary>
/// Hình học thanh lệnh nổi (neo trái-dưới vùng chứa): mép nào dưới chuột, kéo mép đổi cỡ,
/// kéo tay nắm đổi chỗ và kẹp khung vào trong vùng chứa.
/// </summary>
public static class ThanhLenhNoi
{
    /// <summary>Bề dày dải bắt mép (px).</summary>
    public const double DaiBatMep = 6;
    public const double RongToiThieu = 240;
    public const double CaoToiThieu = 40;

    /// <summary>Mép hay góc của khung (rộng x cao) nằm dưới điểm (x, y) tính trong khung.</summary>
    public static MepThanhLenh MepTai(double x, double y, double rong, double cao)
    {
        if (x < 0 || y < 0 || x > rong || y > cao) return MepThanhLenh.Khong;
        bool tren = y <= DaiBatMep, trai = x <= DaiBatMep, phai = x >= rong - DaiBatMep;
        if (tren && trai) return MepThanhLenh.TrenTrai;
        if (tren && phai) return MepThanhLenh.TrenPhai;
        if (tren) return MepThanhLenh.Tren;
        if (trai) return MepThanhLenh.Trai;
        if (phai) return MepThanhLenh.Phai;
        return MepThanhLenh.Khong;
    }

    /// <summary>Kéo mép <paramref name="mep"/> đi (dx, dy) từ khung gốc; mép dưới đứng yên.</summary>
    public static KhungThanhLenh KeoMep(KhungThanhLenh goc, MepThanhLenh mep, double dx, double dy, double rongVung, double caoVung)
    {
        double trai = goc.Trai, rong = goc.Rong, cao = goc.Cao;
        if (mep is MepThanhLenh.Tren or MepThanhLenh.TrenTrai or MepThanhLenh.TrenPhai)
            cao = Math.Max(CaoToiThieu, goc.Cao - dy);
        if (mep is MepThanhLenh.Phai or MepThanhLenh.TrenPhai)
            rong = Math.Max(RongToiThieu, goc.Rong + dx);
        if (mep is MepThanhLenh.Trai or MepThanhLenh.TrenTrai)
        {
            // Mép phải đứng yên: lề trái đi theo chuột, bề rộng bù lại.
            rong = Math.Max(RongToiThieu, goc.Rong - dx);
            trai = goc.Trai + goc.Rong - rong;
        }
        return KepKhung(goc with { Trai = trai, Rong = rong, Cao = cao }, rongVung, caoVung);
    }

    /// <summary>Dời cả khung đi (dx, dy); y màn hình tăng xuống dưới nên lề dưới giảm đi dy.</summary>
    public static KhungThanhLenh DoiCho(KhungThanhLenh goc, double dx, double dy, double rongVung, double caoVung)
        => KepKhung(goc with { Trai = goc.Trai + dx, Duoi = goc.Duoi - dy }, rongVung, caoVung);

    /// <summary>Kẹp khung vào vùng chứa: thu cỡ nếu lớn hơn vùng, rồi đẩy lề để khung nằm trọn.</summary>
    public static KhungThanhLenh KepKhung(KhungThanhLenh k, double rongVung, double caoVung)
    {
        double rong = Math.Min(k.Rong, Math.Max(0, rongVung));
        double cao = Math.Min(k.Cao, Math.Max(0, caoVung));
        double trai = Math.Clamp(k.Trai, 0, Math.Max(0, rongVung - rong));
        double duoi = Math.Clamp(k.Duoi, 0, Math.Max(0, caoVung - cao));
        return new KhungThanhLenh(trai, duoi, rong, cao);
    }
}

namespace GalbeLix.Core.Geometry;

/// <summary>Độ dài đường cong tham số, tính từ đạo hàm theo tham số bằng tích phân số.</summary>
public static class DoDaiDuongCong
{
    /// <summary>
    /// Tham số chia đôi độ dài đường cong trên [<paramref name="t0"/>, <paramref name="t1"/>]:
    /// tích phân |đạo hàm| theo <paramref name="soBuoc"/> bước (hình thang), rồi nội suy trong bước chứa nửa độ dài.
    /// </summary>
    public static double ThamSoGiua(Func<double, Vec2> daoHam, double t0, double t1, int soBuoc)
    {
        if (soBuoc < 1) soBuoc = 1;
        double h = (t1 - t0) / soBuoc;
        var tichLuy = new double[soBuoc + 1];
        double truoc = daoHam(t0).Length;
        for (int i = 1; i <= soBuoc; i++)
        {
            double sau = daoHam(t0 + h * i).Length;
            tichLuy[i] = tichLuy[i - 1] + (truoc + sau) * 0.5 * Math.Abs(h);
            truoc = sau;
        }
        double nua = tichLuy[soBuoc] / 2;
        if (!(nua > 0)) return (t0 + t1) / 2;
        for (int i = 1; i <= soBuoc; i++)
        {
            if (tichLuy[i] < nua) continue;
            double doan = tichLuy[i] - tichLuy[i - 1];
            double f = doan > 0 ? (nua - tichLuy[i - 1]) / doan : 0;
            return t0 + h * (i - 1 + f);
        }
        return (t0 + t1) / 2;
    }
}

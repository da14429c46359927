namespace GalbeLix.Core.Text;

public static class MTextTab
{
    public const double BuocMacDinh = 4;

    /// <summary>Ký tự đỡ: khoảng trắng có độ rộng riêng, không "ngậm" vào từ bên cạnh.</summary>
    public const char KyTuDan = '\u00A0';

    private const int TranMotTab = 4000;

    /// <summary>
    /// Replaces each tab with no-break spaces up to the next stop. While the text is left of the
    /// hanging indent, the stop is that indent; otherwise it is the next multiple of four text
    /// heights, so a height of 2.5 gives stops at 10, 20 and 30.
    /// </summary>
    public static string MoRongDong(string dong, double leDong, double leTreo, double caoChu, System.Func<string, double> doRong)
    {
        if (string.IsNullOrEmpty(dong) || dong.IndexOf('\t') < 0) return dong ?? "";
        // Without a positive, finite text height there is no grid, so each tab becomes a single
        // space.
        if (!(caoChu > 0) || !double.IsFinite(caoChu)) return dong.Replace('\t', ' ');

        double cog = BuocMacDinh * caoChu;
        double rongDan = DoAnToan(doRong, KyTuDan.ToString());
        if (!(rongDan > 0)) rongDan = caoChu * 0.25;

        var outS = new System.Text.StringBuilder(dong.Length + 16);
        double xTruoc = double.NaN;       // điểm dừng của tab trước
        double ketTruoc = double.NaN;     // tận cùng của khoảng trắng đã chèn
        int dauTruoc = -1;                // chiều dài outS ngay sau tab trước

        foreach (char c in dong)
        {
            if (c != '\t') { outS.Append(c); continue; }

            // Back-to-back tabs reuse the previous stop and run end instead of remeasuring, so
            // each one advances a full grid step.
            bool noiTiep = outS.Length == dauTruoc;
            double x = noiTiep ? ketTruoc : leDong + DoAnToan(doRong, outS.ToString());
            double xDau = noiTiep ? xTruoc : x;

            double xDich;
            if (leTreo > xDau + 1e-9) xDich = leTreo;               // hàng treo: chạm lề treo
            else if (outS.Length == 0) continue;                    // đầu hàng, tab đầu → bỏ
            else xDich = (Math.Floor(xDau / cog + 1e-9) + 1) * cog; // lưới thẻ 4 cao chữ

            // Rounded to whole spaces and capped, so a tiny measured width cannot make the line
            // grow without bound.
            int n = Math.Clamp((int)Math.Round((xDich - x) / rongDan), 0, TranMotTab);
            if (n > 0) outS.Append(KyTuDan, n);

            xTruoc = xDich;
            ketTruoc = x + n * rongDan;
            dauTruoc = outS.Length;
        }
        return outS.ToString();
    }

    /// <summary>Đo an toàn: kết quả không hữu hạn hoặc không dương → rộng 0.</summary>
    private static double DoAnToan(System.Func<string, double> doRong, string s)
    {
        if (s.Length == 0) return 0;
        double w = doRong(s);
        return double.IsFinite(w) && w > 0 ? w : 0;
    }
}

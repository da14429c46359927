using System.Globalization;
using GalbeLix.Core.Commands;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Định dạng số khi HIỂN THỊ cho người dùng đọc/nhập: độ dài theo LUNITS/LUPREC (thập phân, khoa học,
/// ft-in, phân số) và góc theo AUNITS/AUPREC (độ, DMS, grad, radian, Surveyor).
/// </summary>
public static class UnitFormatter
{
    // LUNITS.
    public const int LenScientific = 1;
    public const int LenDecimal = 2;
    public const int LenEngineering = 3;
    public const int LenArchitectural = 4;
    public const int LenFractional = 5;
    // ── AUNITS ──
    public const int AngDecimalDegrees = 0;
    public const int AngDegMinSec = 1;
    public const int AngGrads = 2;
    public const int AngRadians = 3;
    public const int AngSurveyor = 4;

    // Toạ độ mẫu cho khung mẫu UNITS.
    public const double SampleX = 1.5, SampleY = 2.0039;
    /// <summary>Đoạn mẫu dùng chung cho khung mẫu <c>UNITS</c>.</summary>
    public const double SampleDist = 3.0;
    public const double SampleAngle = 45;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string FormatLength(double value, DraftingSettings? settings, UnitText style = UnitText.Report)
    {
        // Without settings, lengths are decimal with 4 places.
        int units = settings is null ? LenDecimal : LunitsCommand.ResolveCount(settings);
        int prec = settings is null ? 4 : LuprecCommand.ResolveCount(settings);
        return FormatLength(value, units, prec, style);
    }

    public static string FormatLength(double value, int lunits, int luprec, UnitText style = UnitText.Report)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return value.ToString(Inv);
        // Precision is clamped to 0–8 before any format string or shift is built from it.
        int p = Math.Clamp(luprec, 0, 8);
        return lunits switch
        {
            LenScientific => Scientific(value, p, style),
            LenEngineering => FeetInches(value, p, engineering: true, style),
            LenArchitectural => FeetInches(value, p, engineering: false, style),
            LenFractional => Fractional(value, p, style),
            _ => Decimal(value, p, style),
        };
    }

    /// <summary>Diện tích: Scientific giữ Scientific, còn lại ghi thập phân.</summary>
    public static string FormatArea(double value, DraftingSettings? settings)
    {
        int lunits = settings is null ? LenDecimal : LunitsCommand.ResolveCount(settings);
        int prec = settings is null ? 4 : LuprecCommand.ResolveCount(settings);
        // Areas never use feet-inch or fractional forms; every non-scientific setting reports as
        // decimal.
        return FormatLength(value, lunits == LenScientific ? LenScientific : LenDecimal, prec, UnitText.Report);
    }

    // Hậu tố đơn vị hiển thị: Engineering/Architectural đã tự có ' và ".
    public static string LengthSuffix(DraftingSettings? settings)
    {
        int lunits = settings is null ? LenDecimal : LunitsCommand.ResolveCount(settings);
        // Decimal, scientific and fractional get " mm"; the feet-inch forms already carry their
        // own marks.
        return lunits is LenEngineering or LenArchitectural ? "" : " mm";
    }

    private static string Decimal(double v, int n, UnitText style)
    {
        // Values under 1e-9 become 0, so tiny negatives do not print as "-0.0000".
        if (Math.Abs(v) < 1e-9)
            v = 0;
        string s = v.ToString("F" + n.ToString(Inv), Inv);
        // Only Report keeps trailing zeros; e.g. 1.5 at precision 4 is "1.5000" in Report and
        // "1.5" otherwise.
        return style != UnitText.Report ? Trim(s) : s;
    }

    private static string Trim(string s)
    {
        if (s.Contains('.'))
            s = s.TrimEnd('0').TrimEnd('.'); // bỏ số 0 thừa và dấu '.' cuối
        // Trimming "-0.000" leaves "-0"; that and an empty result both read as "0".
        return s is "-0" or "" ? "0" : s;
    }

    // Report giữ nguyên phần định trị; Entry bỏ số 0 thừa trước số mũ.
    private static string Scientific(double v, int n, UnitText style)
    {
        // n zeros after the point; e.g. 1234.5 at n=2 gives "1.23E+03".
        string fmt = n == 0 ? "0E+00" : "0." + new string('0', n) + "E+00";
        string report = v.ToString(fmt, Inv);
        if (style == UnitText.Report)
            return report;
        int ei = report.IndexOf('E');
        // Only the mantissa is trimmed and the exponent is kept, e.g. "1.50E+00" becomes
        // "1.5E+00".
        return Trim(report[..ei]) + report[ei..];
    }

    private static string Fractional(double v, int n, UnitText style)
    {
        // The magnitude is counted in 1/2^n steps; e.g. 2.3 at n=3 is 18 eighths, so 2 and 2/8,
        // printed "2 1/4".
        long denom = 1L << n;
        double units = Math.Round(Math.Abs(v) * denom, MidpointRounding.AwayFromZero);
        // A minus sign appears only when something nonzero is left after rounding, avoiding "-0".
        string sign = v < 0 && units != 0 ? "-" : "";
        double whole = Math.Floor(units / denom);
        long num = (long)(units - whole * denom);
        return sign + whole.ToString("F0", Inv) + Fraction(num, denom, withSpace: true);
    }

    // Rút gọn phân số bằng ƯCLN; tử bằng 0 thì không ghi gì.
    private static string Fraction(long num, long den, bool withSpace)
    {
        if (num == 0)
            return "";
        // Reduces to lowest terms, e.g. 6/16 becomes 3/8.
        long g = Gcd(num, den);
        return (withSpace ? " " : "") + (num / g).ToString(Inv) + "/" + (den / g).ToString(Inv);
    }

    private static long Gcd(long a, long b)
    {
        // Both arguments are positive here, since a zero numerator returns early.
        while (b != 0)
            (a, b) = (b, a % b);
        return a;
    }

    private static string FeetInches(double v, int n, bool engineering, UnitText style)
    {
        double abs = Math.Abs(v);
        double feet, inches;
        double decRem = 0;
        long num = 0, den = 1;
        bool nonZero;
        if (engineering)
        {
            // Engineering: giá trị coi là inch, phần inch ghi thập phân, không phân số.
            double units = Math.Round(abs, n, MidpointRounding.AwayFromZero);
            // Rounding happens before the split, so a carry reaches the feet; e.g. 30.25 gives 2
            // feet and 6.25 inches.
            feet = Math.Floor(units / 12);
            decRem = units - feet * 12;
            inches = 0;
            nonZero = units != 0;
        }
        else
        {
            den = 1L << n;
            // Counted in 1/2^n inch; e.g. 30.5 at n=1 is 61 halves, giving 2 ft, 6 in and 1/2,
            // printed 2'-6 1/2".
            double units = Math.Round(abs * den, MidpointRounding.AwayFromZero);
            long dpfi = 12 * den;
            feet = Math.Floor(units / dpfi);
            double rem = units - feet * dpfi;
            inches = Math.Floor(rem / den);
            num = (long)(rem - inches * den);
            nonZero = units != 0;
        }

        string sign = v < 0 && nonZero ? "-" : "";
        string midStr;
        if (engineering)
        {
            midStr = decRem.ToString("F" + n.ToString(Inv), Inv);
            if (style == UnitText.Entry)
                midStr = Trim(midStr); // bỏ đuôi 0 & "."
        }
        else
        {
            midStr = inches.ToString("F0", Inv) + Fraction(num, den, withSpace: true);
        }

        // Entry drops a zero feet part (6" instead of 0'-6"); Report always shows feet.
        if (style == UnitText.Entry && feet == 0)
            return sign + midStr + "\"";
        return sign + feet.ToString("F0", Inv) + "'-" + midStr + "\"";
    }

    /// <summary>
    /// Định dạng góc theo AUNITS+AUPREC. Báo cáo dùng <see cref="AuprecCommand.DinhDangGoc"/>;
    /// ô nhập dùng <see cref="FormatAngleEntry"/>.
    /// </summary>
    public static string FormatAngle(double gocDo, DraftingSettings? settings, UnitText style = UnitText.Report)
    {
        // Report text is delegated, and only the entry form is built here.
        if (style == UnitText.Report)
            return AuprecCommand.DinhDangGoc(gocDo, settings);
        int aunits = settings is null ? AngDecimalDegrees : AunitsCommand.ResolveCount(settings);
        int auprec = settings is null ? AngDecimalDegrees : AuprecCommand.ResolveCount(settings);
        return FormatAngleEntry(gocDo, aunits, auprec);
    }

    /// <summary>(loaiDMS, số chữ số phần thập của giây) từ AUPREC (0–8).
    /// loaiDMS: 0=Độ, 1=Độ·Phút, 2=Độ·Phút·Giây.</summary>
    public static (int DmsKind, int Extra) BacDms(int auprec)
    {
        // e.g. AUPREC 3 and 4 both give whole seconds, and 6 gives seconds with 2 decimals.
        int p = Math.Clamp(auprec, 0, 8);
        if (p == 0) return (0, 0);
        if (p <= 2) return (1, 0); // auprec 1–2
        return (2, Math.Max(0, p - 4)); // auprec 3–8
    }

    /// <summary>Góc chuẩn hoá về [0,360) rồi định dạng cho ô nhập và khung mẫu <c>UNITS</c>.</summary>
    public static string FormatAngleEntry(double gocDo, int aunits, int auprec)
    {
        if (double.IsNaN(gocDo) || double.IsInfinity(gocDo))
            return gocDo.ToString(Inv);
        // % keeps the dividend's sign in C#, so negatives are shifted; e.g. -30 becomes 330.
        double g = gocDo % 360;
        if (g < 0)
            g += 360;

        int p = Math.Clamp(auprec, 0, 8);
        switch (aunits)
        {
            case AngDegMinSec:
                return Dms(g, p, out _, doToiDa: 360);
            case AngGrads:
            {
                // One grad is 0.9°; a value that rounds to 400 wraps to 0.
                double gr = Math.Round(g / 0.9, p, MidpointRounding.AwayFromZero); // độ * 400/360
                if (gr >= 400)
                    gr = 0;
                return Trim(gr.ToString("F" + p.ToString(Inv), Inv)) + "g";
            }
            case AngRadians:
            {
                double rad = Math.Round(g * Math.PI / 180, p, MidpointRounding.AwayFromZero); // độ * π/180
                return Trim(rad.ToString("F" + p.ToString(Inv), Inv)) + "r";
            }
            case AngSurveyor:
                return PhuongViEntry(g, p);
            default: // AngDecimalDegrees
            {
                double d = Math.Round(g, p, MidpointRounding.AwayFromZero);
                if (d >= 360)
                    d = 0; // làm tròn lên 360 thì về 0
                return Trim(d.ToString("F" + p.ToString(Inv), Inv));
            }
        }
    }

    /// <summary>
    /// Độ·phút·giây theo AUPREC. <paramref name="daLamTron"/> = giá trị đã làm tròn theo đơn vị nhỏ nhất
    /// (độ, phút hoặc giây·10^n), dùng để nhận biên 0°/90° của phương vị Surveyor.
    /// </summary>
    private static string Dms(double g, int auprec, out long daLamTron, double doToiDa = 360)
    {
        (int loai, int phanThapPhan) = BacDms(auprec);
        switch (loai)
        {
            case 0: // Độ
            {
                long deg = (long)Math.Round(g, MidpointRounding.AwayFromZero);
                daLamTron = deg;
                // The degree field wraps modulo doToiDa after rounding, so 359.6° prints 0d, while
                // daLamTron keeps the unwrapped count.
                deg %= (long)doToiDa;
                return deg.ToString(Inv) + "d";
            }
            case 1: // Độ phút
            {
                // Rounding the total minutes once lets the carry reach the degrees; e.g. 10.9999°
                // is 660 min, printed 11d00'.
                long minTC = (long)Math.Round(g * 60, MidpointRounding.AwayFromZero);
                daLamTron = minTC;
                long deg = (minTC / 60) % (long)doToiDa;
                long min = minTC % 60;
                return deg.ToString(Inv) + "d" + min.ToString("00", Inv) + "'";
            }
            default: // Độ phút giây (phần thập trên giây)
            {
                long phanThapTC = (long)Math.Pow(10, phanThapPhan);
                // The angle is kept as one integer count of 10^-n seconds, so rounding carries
                // into minutes and degrees; e.g. 45.5° at 0 decimals is 163800, printed 45d30'00".
                long sec = (long)Math.Round(g * 3600 * phanThapTC, MidpointRounding.AwayFromZero);
                daLamTron = sec;
                long canhGio = 3600 * phanThapTC, canhPhut = 60 * phanThapTC;
                long deg = (sec / canhGio) % (long)doToiDa;
                long du = sec % canhGio;
                long min = du / canhPhut;
                du %= canhPhut;
                long s = du / phanThapTC;
                long remTC = du % phanThapTC;
                string r = deg.ToString(Inv) + "d" + min.ToString("00", Inv) + "'" + s.ToString("00", Inv);
                if (phanThapPhan > 0)
                    r += "." + remTC.ToString(Inv).PadLeft(phanThapPhan, '0');
                return r + "\"";
            }
        }
    }

    /// <summary>Tách phương vị Surveyor: góc chuẩn hoá thành (Bắc/Nam, Đông/Tây, độ lệch 0–90).</summary>
    public static void GocPhanTu(double g, out string truc, out string ben, out double lech)
    {
        g %= 360;
        if (g < 0)
            g += 360;
        // Angles are measured from east and the deviation from the N/S axis; e.g. 30° gives N 60
        // E, 0° gives N 90 E, and 180° gives S 90 W.
        if (g <= 90)
        {
            truc = "N";
            ben = "E";
            lech = 90 - g;
        }
        else if (g < 180)
        {
            truc = "N";
            ben = "W";
            lech = g - 90;
        }
        else if (g <= 270)
        {
            truc = "S";
            ben = "W";
            lech = 270 - g;
        }
        else
        {
            truc = "S";
            ben = "E";
            lech = g - 270;
        }
    }

    // Phương vị Surveyor: "N 45d00'00" E"; đúng trục thì chỉ ghi N/S hoặc E/W.
    private static string PhuongViEntry(double g, int auprec)
    {
        GocPhanTu(g, out string truc, out string ben, out double lech);
        long daLamTron;
        // A limit of 91 keeps a rounded 90 from wrapping to 0 in the degree field.
        string dms = Dms(lech, auprec, out daLamTron, doToiDa: 91);
        (int loai, int phanThapPhan) = BacDms(auprec);
        // canhGio is one degree in the unit Dms rounded to, so the tests below use the rounded
        // value, not the raw deviation.
        long canhGio = loai switch { 0 => 1, 1 => 60, _ => 3600L * (long)Math.Pow(10, phanThapPhan) };
        // e.g. 89.9999° at whole-degree precision rounds to 90 and prints as the bare side letter.
        if (daLamTron == 0)
            return truc; // = thẳng Bắc/Nam
        if (daLamTron == 90 * canhGio)
            return ben; // = thẳng Đông/Tây
        return truc + " " + dms + " " + ben;
    }

    /// <returns>(dòng mẫu toạ độ, dòng mẫu khoảng cách&lt;góc) cho khung mẫu <c>UNITS</c>.</returns>
    public static (string Length, string Angle) Sample(int lunits, int luprec, int aunits, int auprec)
    {
        // Samples use Entry style, so trailing zeros are trimmed as in the input fields.
        string L(double v) => FormatLength(v, lunits, luprec, UnitText.Entry);
        var length = $"{L(SampleX)},{L(SampleY)},{L(0)}";
        var angle = $"{L(SampleDist)}<{FormatAngleEntry(SampleAngle, aunits, auprec)},{L(0)}";
        return (length, angle);
    }
}

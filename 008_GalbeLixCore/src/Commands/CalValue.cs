/*
 * Holds a CAL result that is either a plain number in Num or a point in X, Y, Z, as flagged by
 * LaDiem, and formats it in invariant culture with up to twelve decimals.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

public readonly record struct CalValue(double Num, double X, double Y, double Z, bool LaDiem)
{
    public static CalValue So(double v)
    {
        return new CalValue(v, 0, 0, 0, false);
    }

    public static CalValue Diem(double x, double y, double z = 0)
    {
        return new CalValue(0, x, y, z, true);
    }

    public string ChoDongLenh()
    {
        if (!LaDiem)
            return Dinh(Num);
        // The command-line form drops Z, so a point (1, 2, 3) gives "1,2" here and "1,2,3" in
        // ChoHienThi.
        return $"{Dinh(X)},{Dinh(Y)}";
    }

    public string ChoHienThi()
    {
        if (!LaDiem)
            return Dinh(Num);
        return $"{Dinh(X)},{Dinh(Y)},{Dinh(Z)}";
    }

    private static string Dinh(double v)
    {
        // The comparison is true for negative zero, so this assignment makes -0.0 print as "0".
        if (v == 0)
            v = 0;
        return v.ToString("0.############", CultureInfo.InvariantCulture);
    }
}

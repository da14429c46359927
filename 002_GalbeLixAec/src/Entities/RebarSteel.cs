namespace GalbeLix.Aec.Entities;

/// <summary>
/// Tiết diện và khối lượng thép tròn: diện tích = π·d²/4 [mm²]; khối lượng = diện tích × 7850 kg/m³.
/// Đường kính chuẩn: 6, 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 32.
/// </summary>
public static class RebarSteel
{
    /// <summary>Các đường kính chuẩn (mm).</summary>
    public static IReadOnlyList<double> CoSanMm { get; } = new[] { 6.0, 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 32 };

    /// <summary>Khối lượng riêng thép = 7850 kg/m³.</summary>
    public const double MatDoKgM3 = 7850.0;

    /// <summary>
    /// Zero or negative diameters give zero area, and therefore zero mass per metre.
    /// </summary>
    public static double AreaMm2(double duongKinhMm)
        => duongKinhMm > 0 ? Math.PI * duongKinhMm * duongKinhMm / 4.0 : 0;

    /// <summary>Khối lượng một mét dài của thanh thép [kg/m].</summary>
    public static double MassKgPerM(double duongKinhMm)
        => AreaMm2(duongKinhMm) * 1e-6 * MatDoKgM3;

    /// <summary>Đường kính có trùng một đường kính chuẩn hay không.</summary>
    public static bool IsStandard(double duongKinhMm)
        => CoSanMm.Any(d => Math.Abs(d - duongKinhMm) < 1e-9);

    /// <summary>Đường kính chuẩn gần nhất.</summary>
    public static double Nearest(double duongKinhMm)
    {
        double best = CoSanMm[0], bestDist = double.MaxValue;
        // Strict less-than keeps the smaller diameter when an input falls exactly midway between
        // two standards.
        foreach (var d in CoSanMm) { var dist = Math.Abs(d - duongKinhMm); if (dist < bestDist) { bestDist = dist; best = d; } }
        return best;
    }
}

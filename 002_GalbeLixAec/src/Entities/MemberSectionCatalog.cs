namespace GalbeLix.Aec.Entities;

/// <summary>
/// Thang chiều cao danh nghĩa của các dạng thép hình và kích thước tiết diện suy ra từ chiều cao.
/// </summary>
public static class MemberSectionCatalog
{
    /// <summary>
    /// Nominal depth steps in mm per steel shape; each table is in ascending order, and
    /// BacGanNhat's choice on a tie depends on that order.
    /// </summary>
    private static readonly double[] CoI = { 100, 120, 150, 200, 250, 300, 350, 400, 450, 500, 600 };
    private static readonly double[] CoH = { 100, 125, 150, 200, 250, 300, 350, 400, 450, 500 };
    private static readonly double[] CoC = { 80, 100, 120, 150, 180, 200, 250, 300 };
    private static readonly double[] CoL = { 40, 50, 63, 70, 75, 80, 90, 100, 120, 150 };
    private static readonly double[] CoHop = { 40, 50, 60, 75, 80, 100, 120, 150, 200 };

    /// <summary>Các chiều cao danh nghĩa (mm) của một dạng thép hình; rỗng với dạng không phải thép hình.</summary>
    public static IReadOnlyList<double> ThangChieuCao(MemberSectionShape shape) => shape switch
    {
        MemberSectionShape.ThepI => CoI,
        MemberSectionShape.ThepH => CoH,
        MemberSectionShape.ThepC => CoC,
        MemberSectionShape.ThepL => CoL,
        MemberSectionShape.ThepHop => CoHop,
        _ => Array.Empty<double>(),
    };

    /// <summary>
    /// Chiều cao danh nghĩa gần <paramref name="caoMm"/> nhất; dạng không có thang thì trả về
    /// chính giá trị nhập (tối thiểu 1 mm).
    /// </summary>
    public static double BacGanNhat(MemberSectionShape shape, double caoMm)
    {
        var thang = ThangChieuCao(shape);

        // Shapes without a depth table, such as rectangle or round, keep the requested depth,
        // clamped to at least 1 mm.
        if (thang.Count == 0)
        {
            return Math.Max(1.0, caoMm);
        }

        var ganNhat = thang[0];

        foreach (var bac in thang)
        {
            if (Math.Abs(bac - caoMm) < Math.Abs(ganNhat - caoMm))
            {
                ganNhat = bac;
            }
        }

        return ganNhat;
    }

    /// <summary>
    /// Tiết diện danh nghĩa theo chiều cao: bề rộng, bề dày cánh và bụng suy ra theo tỉ lệ của
    /// từng dạng thép hình; <paramref name="rongMm"/> (nếu có) thay cho bề rộng suy ra.
    /// </summary>
    public static MemberSection DanhNghia(MemberSectionShape shape, double caoMm, double? rongMm = null)
    {
        // Depth is clamped to 1 mm before any ratio is applied, so zero or negative input still
        // yields a positive section.
        var cao = Math.Max(1.0, caoMm);
        double rong;
        double canh;
        double bung;

        switch (shape)
        {
            case MemberSectionShape.ThepI:
                // I-shape: for depth 300, width 150, web max(4, 10) = 10, flange max(6, 16.5) =
                // 16.5.
                rong = Tron5(cao * 0.5);
                bung = Math.Max(4.0, Tron05(cao / 30.0));
                canh = Math.Max(6.0, Tron05(cao / 18.0));
                break;
            case MemberSectionShape.ThepH:
                rong = cao;
                bung = Math.Max(4.0, Tron05(cao / 30.0));
                canh = Math.Max(6.0, Tron05(cao / 18.0));
                break;
            case MemberSectionShape.ThepC:
                rong = Tron5(cao * 0.4);
                bung = Math.Max(4.0, Tron05(cao / 25.0));
                canh = Math.Max(6.0, Tron05(cao / 16.0));
                break;
            case MemberSectionShape.ThepL:
                rong = cao;
                // Angles have equal legs and a single thickness, so the flange thickness repeats
                // the web. Depth 100 gives a thickness of 8.5.
                bung = Math.Max(3.0, Tron05(cao / 12.0));
                canh = bung;
                break;
            case MemberSectionShape.ThepHop:
                rong = cao;
                bung = Math.Max(2.0, Tron05(cao / 25.0));
                canh = bung;
                break;
            default:
                // Non-steel shapes get zero flange and web thicknesses and go through Create, not
                // the constructor used below.
                return MemberSection.Create(shape, rongMm ?? cao, cao, 0, 0);
        }

        // A given width replaces only the derived width; the thicknesses still follow the depth.
        return new MemberSection(shape, rongMm ?? rong, cao, canh, bung);
    }

    /// <summary>Làm tròn tới 0,5 mm.</summary>
    private static double Tron05(double v) => Math.Round(v * 2.0, MidpointRounding.AwayFromZero) / 2.0;

    /// <summary>Làm tròn tới 5 mm.</summary>
    private static double Tron5(double v) => Math.Round(v / 5.0, MidpointRounding.AwayFromZero) * 5.0;
}

using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>
/// Mô hình cao độ của công trình: mốc từng tầng (đáy kết cấu tầng trên, mặt cắt bằng), dải cao độ của từng cấu kiện
/// và các chỗ cao độ không khớp (ELEVAUDIT, mặt cắt). Lõi không biết các loại cấu kiện kiến trúc / MEP: phần
/// đó đăng ký bộ đo của nó vào <see cref="BoDo"/>.
/// </summary>
public static class ElevationModel
{
    /// <summary>Một dòng nhắc hoặc một mâu thuẫn cao độ để in ra.</summary>
    public readonly record struct DongCaoDo(string Dong);

    /// <summary>
    /// Bộ đo dải cao độ của cấu kiện: (vật, tầng, chiều cao tầng, đáy kết cấu tầng trên) → dải, hoặc null khi không
    /// phải loại mình đo. Bộ đầu tiên trả dải được dùng.
    /// </summary>
    public static List<Func<Entity, Level?, double, double, ElevationBand?>> BoDo { get; } = new();

    /// <summary>Đáy kết cấu phía trên tầng: mặt dưới tấm tầng trên, hoặc đỉnh tầng khi không có tầng trên.</summary>
    public static double DayKetCauTrenMm(ProjectDocument doc, Level level, double drawingDefaultMm)
        => LevelHeights.Above(doc.Levels, level) is { } tren
            ? LevelHeights.SoffitMm(tren)
            : level.ElevationMm + LevelHeights.StoreyHeightMm(level, drawingDefaultMm);

    /// <summary>Cao độ tuyệt đối của mặt cắt bằng của tầng.</summary>
    public static double MatPhangCatMm(Level level) => level.ElevationMm + level.CutPlaneMm;

    /// <summary>Dải cao độ của vật theo tầng của nó trong bản vẽ.</summary>
    public static ElevationBand? DaiCaoDo(ProjectDocument doc, Entity vat, double drawingDefaultMm)
    {
        var tang = doc.Levels.FirstOrDefault(l => l.Id == vat.LevelId);
        double cao = LevelHeights.StoreyHeightMm(tang!, drawingDefaultMm);
        double tran = tang is null ? cao : DayKetCauTrenMm(doc, tang, drawingDefaultMm);
        return DaiCaoDo(vat, tang, cao, tran);
    }

    public static ElevationBand? DaiCaoDo(Entity vat, Level? tang, double chieuCaoTangMm, double dayKetCauTrenMm)
    {
        foreach (var bo in BoDo)
            if (bo(vat, tang, chieuCaoTangMm, dayKetCauTrenMm) is { } dai)
                return dai;
        return null;
    }

    /// <summary>Vì sao chưa đo được cao độ của vật (rỗng khi vật không mang nghĩa cao độ).</summary>
    public static string LyDoKhongDoc(Entity vat)
        => vat.GetType().Name.StartsWith("Aec", StringComparison.Ordinal)
            ? "loại cấu kiện này chưa có bộ đo cao độ"
            : "";

    /// <summary>Nhắc: tầng chưa khai chiều cao (đang dùng chiều cao mặc định) hay chưa khai dày sàn.</summary>
    public static IReadOnlyList<DongCaoDo> Nhac(ProjectDocument doc, double drawingDefaultMm)
    {
        var ra = new List<DongCaoDo>();
        foreach (var lv in doc.Levels.OrderBy(l => l.ElevationMm))
        {
            if (lv.HeightMm <= 0)
                ra.Add(new($"{lv.Name}: chưa khai chiều cao tầng — đang dùng {LevelHeights.StoreyHeightMm(lv, drawingDefaultMm):0} mm."));
            if (lv.SlabThicknessMm <= 0 && doc.Levels.Any(l => l.ElevationMm < lv.ElevationMm - LevelHeights.ToleranceMm))
                ra.Add(new($"{lv.Name}: chưa khai chiều dày sàn — đáy sàn lấy bằng cốt sàn."));
        }
        return ra;
    }

    /// <summary>Mâu thuẫn: đỉnh tầng dưới không khít đáy sàn tầng trên (hở hoặc chồng).</summary>
    public static IReadOnlyList<DongCaoDo> Soat(ProjectDocument doc, double drawingDefaultMm)
        => LevelHeights.FindGaps(doc.Levels, drawingDefaultMm)
            .Select(g => new DongCaoDo(g.GapMm > 0
                ? $"{g.Below.Name} lên tới +{g.TopMm:0} mm, đáy sàn {g.Above.Name} ở +{g.SoffitMm:0} mm — hở {g.GapMm:0} mm."
                : $"{g.Below.Name} lên tới +{g.TopMm:0} mm, đáy sàn {g.Above.Name} ở +{g.SoffitMm:0} mm — chồng {-g.GapMm:0} mm."))
            .ToList();
}

using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Spatial;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// <b>Ống đứng</b> đi qua nhiều tầng: khoảng cao tuyệt đối lấy từ cao độ đã khai khi vẽ
/// (<see cref="AecPipeRun.DeclaredStartInvertMm"/>, <see cref="AecPipeRun.DeclaredEndInvertMm"/>)
/// cộng cao độ tầng chứa ống; dùng để tìm các tầng ống đi qua và dựng bóng ống trên các tầng đó.
/// </summary>
public static class OngDungQuaTang
{
    /// <summary>Dung sai (mm) khi so khoảng cao của ống với cao độ tầng.</summary>
    private const double SaiSoMm = 1.0;

    /// <summary>Khoảng cao tuyệt đối <c>(đáy, mặt)</c> của ống đứng dựng trên tầng
    /// <paramref name="tangChua"/>, hoặc <c>null</c> khi không phải ống đứng hoặc thiếu
    /// cao độ khai hữu hạn.</summary>
    public static (double Day, double Mat)? KhoangCao(AecPipeRun ong, Level tangChua)
    {
        if (ong is null || !ong.IsRiser) return null;
        if (ong.DeclaredStartInvertMm is not { } a || ong.DeclaredEndInvertMm is not { } b)
            return null;
        if (!double.IsFinite(a) || !double.IsFinite(b)) return null;
        // A missing or non-finite level elevation counts as 0, so the riser's declared heights are
        // used as absolute heights.
        var coTang = tangChua?.ElevationMm ?? 0;
        if (!double.IsFinite(coTang)) coTang = 0;
        // Min and max let the declared start and end be in either order, so a riser drawn top-down
        // gives the same range.
        return (coTang + Math.Min(a, b), coTang + Math.Max(a, b));
    }

    /// <summary>Các tầng bản vẽ xếp theo cao độ (cao độ không hữu hạn tính là 0); tầng cùng
    /// cao giữ thứ tự trong <c>doc.Levels</c>.</summary>
    public static IReadOnlyList<Level> TangTheoCao(ProjectDocument doc)
    {
        var theoCao = doc.Levels
            .Select((l, i) => (Level: l, Idx: i))
            .OrderBy(x => double.IsFinite(x.Level.ElevationMm) ? x.Level.ElevationMm : 0)
            .ThenBy(x => x.Idx).Select(x => x.Level).ToList();
        return theoCao;
    }

    private static bool DiQua((double Day, double Mat) khoang, IReadOnlyList<Level> tangTheoCao, int chiSo)
    {
        // This reads the raw elevation, but sorting mapped non-finite elevations to 0, so a
        // non-finite level bound makes the comparison false.
        var caon = chiSo == 0 ? double.NegativeInfinity : tangTheoCao[chiSo].ElevationMm;
        var caoTren = chiSo == tangTheoCao.Count - 1
            ? double.PositiveInfinity : tangTheoCao[chiSo + 1].ElevationMm;
        // Tầng dưới cùng không chặn dưới, tầng trên cùng không chặn trên; ống chỉ chạm
        // tới cao độ tầng kế trên thì không tính là đi qua tầng này.
        return khoang.Mat >= caon - SaiSoMm && khoang.Day < caoTren - SaiSoMm;
    }

    /// <summary>Các tầng mà <paramref name="ong"/> đi qua (bao gồm tầng đang nằm), theo
    /// khoảng cao đã khai khi vẽ. Không phải ống đứng hoặc không khai cao → rỗng.</summary>
    public static IReadOnlyList<Level> TangDiQua(ProjectDocument doc, AecPipeRun ong, Level tangChua)
    {
        if (KhoangCao(ong, tangChua) is not { } khoang) return Array.Empty<Level>();
        var tangTheoCao = TangTheoCao(doc);
        var ketQua = new List<Level>();
        for (int i = 0; i < tangTheoCao.Count; i++)
            if (DiQua(khoang, tangTheoCao, i)) ketQua.Add(tangTheoCao[i]);
        return ketQua;
    }

    /// <summary>Bóng các ống đứng dựng trên tầng khác mà đi qua tầng <paramref name="levelId"/>,
    /// theo khoảng cao <i>của chính ống đó</i>. Rỗng khi bản vẽ có dưới hai tầng hoặc
    /// <paramref name="levelId"/> không thuộc <c>doc.Levels</c>.</summary>
    public static IReadOnlyList<AecPipeRun> BongTrenTang(ProjectDocument doc, Guid levelId)
    {
        if (doc.Levels.Count < 2) return Array.Empty<AecPipeRun>();
        var theoCao = TangTheoCao(doc);
        // Index in height order, which DiQua needs; this is not the index in doc.Levels.
        var chiSoTangMo = -1;  // chỉ số của tầng levelId trong thứ tự theo cao
        for (int i = 0; i < theoCao.Count; i++)
            if (theoCao[i].Id == levelId) { chiSoTangMo = i; break; }
        if (chiSoTangMo < 0) return Array.Empty<AecPipeRun>();

        List<AecPipeRun>? bong = null;  // chỉ cấp phát khi có bóng
        foreach (var nha in doc.Constructs)
            if (nha.LevelId != levelId)
                foreach (var e in nha.Entities)
                    if (e is AecPipeRun ong && ong.IsRiser && ong.PaperLayout is null)
                    {
                        // If the construct's level is not found, break leaves this construct's
                        // remaining entities, not the whole loop.
                        if (doc.Levels.FirstOrDefault(l => l.Id == nha.LevelId) is not { } tangNhaOng) break;
                        if (KhoangCao(ong, tangNhaOng) is not { } khoang) continue;
                        // The check uses the riser's own level elevation for its range but this
                        // floor's neighbours for the bounds.
                        if (!DiQua(khoang, theoCao, chiSoTangMo)) continue;
                        (bong ??= new List<AecPipeRun>()).Add(ong.TaoBong());
                    }
        return (IReadOnlyList<AecPipeRun>?)bong ?? Array.Empty<AecPipeRun>();
    }

    /// <summary><see cref="BongTrenTang"/> cho tầng đang mở (<c>doc.ActiveLevelId</c>).
    /// Rỗng khi <c>doc.PhienSoanKhoi</c> hoặc <c>doc.PhienSuaNguonMang</c> đang mở.</summary>
    public static IReadOnlyList<AecPipeRun> BongTrenTangDangMo(ProjectDocument doc)
    {
        // No ghosts are shown while either editing session is open on the document.
        if (doc.PhienSoanKhoi is not null || doc.PhienSuaNguonMang is not null)
            return Array.Empty<AecPipeRun>();
        return BongTrenTang(doc, doc.ActiveLevelId);
    }
}

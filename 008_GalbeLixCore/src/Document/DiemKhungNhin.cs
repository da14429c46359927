using System;
using System.Collections.Generic;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Điểm đại diện của vật dùng để tính khung nhìn: chốt bắt điểm, cộng các
/// điểm cực của cung, mảnh gãy của đa tuyến, đường gióng của kích thước,
/// hộp nội dung của tham chiếu ngoài và hình bên trong khối chèn.
/// </summary>
public static class DiemKhungNhin
{
    /// <summary>Độ sâu lồng khối tối đa khi duyệt hình bên trong khối chèn.</summary>
    internal const int SauToiDa = 8;

    /// <summary>Họp điểm ở mọi vật trong tập.</summary>
    public static IEnumerable<Vec2> CuaTap(ProjectDocument doc, IEnumerable<Entity> vat)
    {
        foreach (Entity e in vat)
        {
            foreach (Vec2 p in Cua(doc, e)) yield return p;
        }
    }

    /// <summary>Điểm của một vật.</summary>
    public static IEnumerable<Vec2> Cua(ProjectDocument doc, Entity vat) => Cua(doc, vat, 0);

    private static IEnumerable<Vec2> Cua(ProjectDocument doc, Entity vat, int sau)
    {
        // Cung: ba chốt cùng các điểm cực nằm trong góc quét.
        if (vat is CadArc cung)
        {
            foreach (Vec2 p in CuaCung(cung)) yield return p;
            yield break;
        }

        // Đa tuyến: chốt cùng mọi điểm của các mảnh gãy.
        if (vat is CadPolyline daTuyen)
        {
            foreach (Vec2 p in daTuyen.GetSnapPoints()) yield return p;
            foreach (IReadOnlyList<Vec2> manh in DaiDaTuyen.Manh(daTuyen))
            {
                foreach (Vec2 p in manh) yield return p;
            }

            yield break;
        }

        // Kích thước thẳng: chốt cùng hai đầu mỗi đường gióng.
        if (vat is CadDimension kichThuoc && kichThuoc.IsLinear)
        {
            foreach (Vec2 p in kichThuoc.GetSnapPoints()) yield return p;
            foreach ((Vec2 den, Vec2 tu) in
                     kichThuoc.ExtensionLineSegments(doc?.DimStyles))
            {
                yield return den;
                yield return tu;
            }

            yield break;
        }

        // Tham chiếu ngoài có nội dung, không bị cắt: điểm chèn và bốn góc
        // hộp nội dung.
        if (vat is CadXref khung && khung.HasContent && !khung.HasClip &&
            khung.TryGetContentBounds(out Vec2 dayNen, out Vec2 dayTran))
        {
            yield return khung.Insertion;
            yield return dayNen;
            yield return new Vec2(dayTran.X, dayNen.Y);
            yield return dayTran;
            yield return new Vec2(dayNen.X, dayTran.Y);
            yield break;
        }

        // Without a document, block references also fall back to their snap points.
        if (vat is not CadBlockReference chen || doc == null)
        {
            foreach (Vec2 p in vat.GetSnapPoints()) yield return p;
            yield break;
        }

        bool coHinh = false;
        // SauToiDa bounds the recursion, so a block that nests itself stops after eight levels. An
        // unknown block name yields no content.
        if (sau < SauToiDa && doc.Blocks.TryGetValue(chen.BlockName, out BlockDefinition? khuon))
        {
            // Hình của khối sau khi áp tham số, đổi ra tọa độ bản vẽ.
            foreach (Entity v in KhoiDong.ApThamSo(khuon, chen))
            {
                foreach (Vec2 p in Cua(doc, v, sau + 1))
                {
                    coHinh = true;
                    // Nested points come back in this block's own coordinates and are mapped once
                    // per level.
                    yield return chen.RaToaDoBanVe(p);
                }
            }
        }

        // Khối không cho điểm nào thì lấy điểm chèn.
        if (!coHinh) yield return chen.Insertion;
    }

    private static IEnumerable<Vec2> CuaCung(CadArc cung)
    {
        yield return cung.Start;
        yield return cung.Mid;
        yield return cung.End;
        if (!cung.TryGetSweep(out Vec2 tam, out double r, out double goc0, out double quet))
        {
            yield break;
        }

        // The extreme X and Y of an arc lie at its points at 0, 90, 180 and 270 degrees, which the
        // three defining points can miss. Each one is added only when it falls inside the sweep.
        for (int k = 0; k < 4; k++)
        {
            double a = k * Math.PI / 2.0;
            // This is the angle from goc0 to a, measured in the sweep direction and reduced by a
            // full turn. C# % keeps the dividend's sign, so the next line lifts a negative
            // remainder into [0, Tau). For example, goc0 at 350 degrees, a at 0 and sweep +30 give
            // -350, then 10, which is within 30.
            double d = (quet >= 0 ? a - goc0 : goc0 - a) % Math.Tau;
            if (d < 0) d += Math.Tau;
            if (d <= Math.Abs(quet)) yield return new Vec2(tam.X + r * Math.Cos(a), tam.Y + r * Math.Sin(a));
        }
    }
}

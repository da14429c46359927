using System;
using System.Collections.Generic;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Chữ ⇒ net: chữ cái HOA vẽ ra net polyline, không dùng glyph TrueType/SHX.
/// Không dựng text ở đây. Mỗi chữ trên lưới rộng 4 × cao 6, cách nhau 1.5.
/// </summary>
public static class NetChuKyHieu
{
    private const double RongChu = 4.0;     // bề rộng chữ, đơn vị lưới
    private const double KhoangChu = 1.5;   // khoảng cách chữ, đơn vị lưới
    private const double CaoLuoi = 6.0;

    // Net từng chữ trên lưới 4×6 (x sang phải, y lên): chữ cái,
    // chữ số 0–4 và dấu '~' '-' '!'.
    private static readonly Dictionary<char, double[][]> Chu = new()
    {
        ['A'] = new[] { new[] { 0, 0, .8, 2.4, 3.2, 2.4, .8, 2.4, 2, 6, 4, 0 } },
        ['B'] = new[] { new double[] { 0, 0, 0, 6, 3, 6, 4, 5, 4, 4, 3, 3, 0, 3, 3, 3, 4, 2, 4, 1, 3, 0, 0, 0 } },
        ['C'] = new[] { new double[] { 4, 5, 3, 6, 1, 6, 0, 5, 0, 1, 1, 0, 3, 0, 4, 1 } },
        ['D'] = new[] { new[] { 0, 0, 0, 6, 2.5, 6, 4, 4.5, 4, 1.5, 2.5, 0, 0, 0 } },
        ['E'] = new[] { new double[] { 4, 6, 0, 6, 0, 3, 3, 3, 0, 3, 0, 0, 4, 0 } },
        ['F'] = new[] { new double[] { 4, 6, 0, 6, 0, 3, 3, 3, 0, 3, 0, 0 } },
        ['G'] = new[] { new double[] { 4, 5, 3, 6, 1, 6, 0, 5, 0, 1, 1, 0, 3, 0, 4, 1, 4, 3, 2, 3 } },
        ['H'] = new[] { new double[] { 0, 0, 0, 6, 0, 3, 4, 3, 4, 6, 4, 0 } },
        ['I'] = new[] { new double[] { 1, 6, 3, 6, 2, 6, 2, 0, 1, 0, 3, 0 } },
        ['J'] = new[] { new double[] { 4, 6, 4, 1, 3, 0, 1, 0, 0, 1 } },
        ['K'] = new[] { new[] { 0, 6, 0, 0, 0, 2, 4, 6, 1.3, 3.3, 4, 0 } },
        ['L'] = new[] { new double[] { 0, 6, 0, 0, 4, 0 } },
        ['M'] = new[] { new double[] { 0, 0, 0, 6, 2, 3, 4, 6, 4, 0 } },
        ['N'] = new[] { new double[] { 0, 0, 0, 6, 4, 0, 4, 6 } },
        ['O'] = new[] { new double[] { 1, 0, 0, 1, 0, 5, 1, 6, 3, 6, 4, 5, 4, 1, 3, 0, 1, 0 } },
        ['P'] = new[] { new double[] { 0, 0, 0, 6, 3, 6, 4, 5, 4, 4, 3, 3, 0, 3 } },
        ['Q'] = new[] { new double[] { 1, 0, 0, 1, 0, 5, 1, 6, 3, 6, 4, 5, 4, 1, 3, 0, 1, 0 }, new double[] { 2, 2, 4, 0 } },
        ['R'] = new[] { new double[] { 0, 0, 0, 6, 3, 6, 4, 5, 4, 4, 3, 3, 0, 3, 2, 3, 4, 0 } },
        ['S'] = new[] { new double[] { 4, 5, 3, 6, 1, 6, 0, 5, 0, 4, 1, 3, 3, 3, 4, 2, 4, 1, 3, 0, 1, 0, 0, 1 } },
        ['T'] = new[] { new double[] { 0, 6, 4, 6, 2, 6, 2, 0 } },
        ['U'] = new[] { new double[] { 0, 6, 0, 1, 1, 0, 3, 0, 4, 1, 4, 6 } },
        ['V'] = new[] { new double[] { 0, 6, 2, 0, 4, 6 } },
        ['W'] = new[] { new double[] { 0, 6, 1, 0, 2, 4, 3, 0, 4, 6 } },
        ['X'] = new[] { new double[] { 0, 0, 4, 6, 2, 3, 0, 6, 4, 0 } },
        ['Y'] = new[] { new double[] { 0, 6, 2, 3, 4, 6, 2, 3, 2, 0 } },
        ['Z'] = new[] { new double[] { 0, 6, 4, 6, 0, 0, 4, 0 } },
        // Chữ số; '0' có nét gạch chéo để phân biệt với 'O'.
        ['0'] = new[] { new[] { .5, .5, 0, 1, 0, 5, 1, 6, 3, 6, 4, 5, 4, 1, 3, 0, 1, 0, .5, .5, 3.5, 5.5 } },
        ['1'] = new[] { new double[] { 1, 5, 2, 6, 2, 0, 1, 0, 3, 0 } },
        ['2'] = new[] { new double[] { 0, 5, 1, 6, 3, 6, 4, 5, 4, 4, 0, 0, 4, 0 } },
        ['3'] = new[] { new[] { 0, 5, 1, 6, 3, 6, 4, 5, 4, 4, 3, 3, 1.5, 3, 3, 3, 4, 2, 4, 1, 3, 0, 1, 0, 0, 1 } },
        ['4'] = new[] { new double[] { 3, 0, 3, 6, 0, 2, 4, 2 } },
        ['~'] = new[] { new[] { 0, 2.5, 1, 3.5, 2, 3.5, 2, 2.5, 3, 2.5, 4, 3.5 } },
        ['-'] = new[] { new[] { 0.5, 3, 3.5, 3 } },
        ['!'] = new[] { new double[] { 2, 6, 2, 2 }, new[] { 2, 0.6, 2, 0 } },
    };

    /// <summary>
    /// A space is accepted so labels may contain gaps, but Ve draws nothing for it.
    /// </summary>
    public static bool CoChu(char c) => c == ' ' || Chu.ContainsKey(char.ToUpperInvariant(c));

    /// Bề rộng xếp chỗ của CHUỖI chữ ở cao cho trước (cách 1.5 đơn vị lưới giữa các chữ,
    /// không thêm khoảng ở đuôi). Mỗi ký tự chiếm một ô chữ.
    public static double BeRong(string chu, double cao)
    {
        int n = chu.Length;
        // Example: "AB" at height 6 gives scale 1 and width 2×4 + 1×1.5 = 9.5. At height 3 it is
        // 4.75. Each skipped or unknown character still takes a full slot.
        return n == 0 ? 0 : cao / CaoLuoi * (n * RongChu + (n - 1) * KhoangChu);
    }

    /// Chiều cao nét CAO NHẤT đặt được trong khung (rong tối đa × cao tối đa, mm),
    /// cao hơn bị kẹp.
    public static double CaoVua(string chu, double rongToiDa, double caoToiDa)
    {
        // Width per unit of height. The largest height that fits is rongToiDa / r.
        double r = BeRong(chu, 1);
        // Example: "AB" has r = 9.5/6 ≈ 1.583. A 19 × 6 box allows min(6, 12) = 6. An empty string
        // returns caoToiDa, and a negative width clamps to 0.
        return r <= 0 ? caoToiDa : Math.Max(0, Math.Min(caoToiDa, rongToiDa / r));
    }

    /// Net của chuỗi chữ: chiều cao nét `cao`, ĐẶT GIỮA khung tại `tam`.
    public static List<Entity> Ve(string chu, Vec2 tam, double cao)
    {
        var ra = new List<Entity>();
        // Empty text, or a height of zero or less, produces no strokes. This is also how CaoVua's
        // 0 result ends.
        if (string.IsNullOrEmpty(chu) || cao <= 0) return ra;
        double k = cao / CaoLuoi;
        double x0 = tam.X - BeRong(chu, cao) / 2;
        // y0 is the bottom of the 0–6 grid, so the text is centred vertically on tam.
        double y0 = tam.Y - cao / 2;
        for (int i = 0; i < chu.Length; i++)
        {
            char c = char.ToUpperInvariant(chu[i]);
            // Unsupported characters are skipped silently, yet i still advances, so they leave a
            // blank slot the same width as a letter.
            if (c == ' ' || !Chu.TryGetValue(c, out var net)) continue;
            // Slot i starts (4 + 1.5)·k to the right of slot i-1. With k = 1, the third character
            // starts at x0 + 11.
            double cx = x0 + i * (RongChu + KhoangChu) * k;
            foreach (var doan in net)
            {
                var dinh = new List<Vec2>(doan.Length / 2);
                // Coordinates are read as (x, y) pairs; an unpaired trailing value is ignored.
                for (int j = 0; j + 1 < doan.Length; j += 2)
                    dinh.Add(new Vec2(cx + doan[j] * k, y0 + doan[j + 1] * k));
                // Each stroke becomes its own open polyline, so '!' gives two entities (bar and
                // dot) while most letters give one.
                ra.Add(new CadPolyline { Vertices = dinh, IsClosed = false });
            }
        }
        return ra;
    }

    /// Viết VỪA KHUNG: tự kẹp cao để đủ rộng, đặt giữa khung.
    public static List<Entity> VeVuaKhung(string chu, Vec2 tam, double rongToiDa, double caoToiDa)
        => Ve(chu, tam, CaoVua(chu, rongToiDa, caoToiDa));
}

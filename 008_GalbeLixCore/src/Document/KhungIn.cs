using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// Khung in hình chữ nhật: tâm, kích thước và góc xoay.
    /// </summary>
    public sealed record KhungIn(Vec2 Tam, double Rong, double Cao, double GocRad,
        string Nguon, string SoTo, int ThuTuVe, Guid DoiTuongId)
    {
        /// <summary>
        /// Unit axes of the frame; a zero angle gives (1,0) and (0,1).
        /// </summary>
        public Vec2 TrucX => new Vec2(Math.Cos(GocRad), Math.Sin(GocRad));
        public Vec2 TrucY => new Vec2(-Math.Sin(GocRad), Math.Cos(GocRad));

        /// <summary>
        /// Corners in local order: (-,-), (+,-), (+,+), (-,+).
        /// </summary>
        public IReadOnlyList<Vec2> Goc => [
            Tam - TrucX*(Rong/2) - TrucY*(Cao/2), Tam + TrucX*(Rong/2) - TrucY*(Cao/2),
            Tam + TrucX*(Rong/2) + TrucY*(Cao/2), Tam - TrucX*(Rong/2) + TrucY*(Cao/2) ];

        /// <summary>Hộp bao trục-thẳng của khung.</summary>
        public PlotRect HopBao
        {
            get
            {
                var g = Goc;
                // A 10×4 frame rotated 90° gives a 4×10 box.
                return new PlotRect(new Vec2(g.Min(p => p.X), g.Min(p => p.Y)),
                                    new Vec2(g.Max(p => p.X), g.Max(p => p.Y)));
            }
        }

        /// <summary>Điểm nằm trong khung (dung sai).</summary>
        public bool Chua(Vec2 p, double dungSai)
        {
            var d = p - Tam;
            // The tolerance widens each half-extent; a negative tolerance shrinks it.
            return Math.Abs(Vec2.Dot(d, TrucX)) <= Rong / 2 + dungSai
                && Math.Abs(Vec2.Dot(d, TrucY)) <= Cao / 2 + dungSai;
        }

        /// <summary>Góc trục X local theo độ [0,360).</summary>
        public double GocDo
        {
            // % keeps the sign, so negatives get +360: -π/2 gives 270. Results within 1e-9 of 360
            // snap to 0.
            get { double d = GocRad * 180 / Math.PI % 360; if (d < 0) d += 360; return Math.Abs(d - 360) < 1e-9 ? 0 : d; }
        }
    }

    /// <summary>
    /// Kết quả tìm khung in: danh sách khung và ghi chú.
    /// </summary>
    public sealed record KetQuaTimKhung(IReadOnlyList<KhungIn> Khung, IReadOnlyList<string> GhiChu);
}

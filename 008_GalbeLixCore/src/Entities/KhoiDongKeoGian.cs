using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities
{
    /// <summary>Khởi dựng lệnh kéo giãn cắt-và-dán.</summary>
    internal static class KhoiDongKeoGian
    {
        private const double Nho = 1e-9;

        /// <summary>caVat: thêm trọn đối tượng cắt hoàn toàn — Dịch thay vì chỉ Kéo giãn.</summary>
        public static void Keo(List<Entity> ket, IReadOnlyList<Entity> chon, Vec2 min, Vec2 max, Vec2 doi,
            IReadOnlyDictionary<Guid, Entity> hinhGoc, bool caVat)
        {
            // A displacement shorter than 1e-9 leaves every object untouched, hatches included, so
            // zero or near-zero drags are no-ops.
            if (doi.Length < Nho) return;
            var chonMa = new HashSet<Guid>(chon.Select(v => v.Id));
            foreach (var v in chon) if (v is not CadHatch) KeoMot(v, Goc(hinhGoc, v), min, max, doi, caVat);

            // ❺ Mảng kết hợp: đủ mọi cạnh biên thì dựng lại biên theo các cạnh đã kéo
            // (không dựng được thì kéo đỉnh theo Hình gốc); thiếu cạnh thì xử lý như mảng thường.
            Dictionary<Guid, Entity>? theoMa = null;
            foreach (var h in ket.OfType<CadHatch>())
            {
                // The id lookup is built lazily, once, and only when the first associative hatch
                // appears; non-associative hatches never pay for it.
                var bien = h.IsAssociative ? theoMa ??= TheoMa(ket) : null;
                if (bien != null && h.BoundaryEntityIds.All(bien.ContainsKey))
                {
                    // A fully bounded associative hatch is left alone unless at least one of its
                    // boundary edges was in the selection, even if the hatch itself was selected.
                    if (!h.BoundaryEntityIds.Any(chonMa.Contains)) continue;
                    // Rebuilding needs at least three vertices to form an area; otherwise the
                    // fallback moves vertices by the pre-stretch hatch, which only works when the
                    // vertex counts still match.
                    if (HatchAssociation.TryRebuild(h.BoundaryEntityIds.Select(id => bien[id]).ToList(), 0,
                            out var moi) && moi.Count >= 3)
                        h.Boundary = moi;
                    else if (Goc(hinhGoc, h) is CadHatch hg && hg.Boundary.Count == h.Boundary.Count)
                        KeoDinhTo(h, hg, min, max, doi);
                    continue;
                }

                // Non-associative hatches, and associative ones missing a boundary edge, are
                // stretched only if they were selected themselves.
                if (!chonMa.Contains(h.Id)) continue;
                // Window tests use the pre-stretch shape so edits made earlier in this call do not
                // change which vertices count as inside; a mismatched vertex count falls back to
                // the current hatch.
                var hatch = Goc(hinhGoc, h) is CadHatch gc && gc.Boundary.Count == h.Boundary.Count ? gc : h;
                // A hatch whose association is broken always moves whole, without regard to the
                // window.
                if (h.AssociationBroken) h.Transform(p => p + doi);
                else if (hatch.Boundary.Any(p => Trong(p, min, max))) KeoDinhTo(h, hatch, min, max, doi);
                else if (caVat) h.Transform(p => p + doi);
            }
        }

        private static Dictionary<Guid, Entity> TheoMa(List<Entity> ket)
        {
            var d = new Dictionary<Guid, Entity>(ket.Count);
            // TryAdd keeps the first entity on a duplicate id instead of throwing.
            foreach (var v in ket) d.TryAdd(v.Id, v);
            return d;
        }

        /// <summary>Dạng gốc — chỉ dùng khi cùng kiểu, không thì lấy chính đối tượng.</summary>
        private static Entity Goc(IReadOnlyDictionary<Guid, Entity> hinhGoc, Entity v)
            => hinhGoc.TryGetValue(v.Id, out var g) && g.GetType() == v.GetType() ? g : v;

        private static bool Trong(Vec2 p, Vec2 min, Vec2 max) => RectSelection.PointInRect(p, min, max);

        private static void KeoDinhTo(CadHatch h, CadHatch goc, Vec2 min, Vec2 max, Vec2 doi)
        {
            // Indexing goc.Boundary by h's index assumes equal counts, which both callers check
            // first.
            for (int i = 0; i < h.Boundary.Count; i++) if (Trong(goc.Boundary[i], min, max)) h.Boundary[i] += doi;
        }

        // ❺ Kéo một đối tượng theo các điểm của Hình gốc nằm trong khung.
        // caVat: đối tượng không có điểm nào bị kéo thì Dịch trọn.
        private static void KeoMot(Entity v, Entity goc, Vec2 min, Vec2 max, Vec2 doi, bool caVat)
        {
            void VatTroon()
            {
                if (caVat) v.Transform(p => p + doi);
            }

            switch (v)
            {
                case CadLine l when goc is CadLine lg:
                    bool a = Trong(lg.Start, min, max), b = Trong(lg.End, min, max);
                    if (!a && !b) { VatTroon(); break; }
                    if (a) l.Start += doi;
                    if (b) l.End += doi;
                    break;
                // When the vertex counts differ, the current polyline is tested against the window
                // instead of the original.
                case CadPolyline pl when goc is CadPolyline plg: KeoDaTuyen(pl, plg.Vertices.Count == pl.Vertices.Count ? plg : pl, min, max, doi, caVat); break;
                case CadArc ar when goc is CadArc ag:
                    bool dau = Trong(ag.Start, min, max), cuoi = Trong(ag.End, min, max);
                    if (!dau && !cuoi) { VatTroon(); break; }
                    // Both ends inside means the arc moves whole rather than being reshaped.
                    if (dau && cuoi) { ar.Transform(p => p + doi); break; } // cung nằm trọn vùng = Dịch
                    KeoCung(ar, ag, dau, doi);
                    break;
                case CadEllipse el when goc is CadEllipse eg && eg.IsFull:
                    // Without caVat a full ellipse moves only when it lies wholly in the window;
                    // otherwise it stays.
                    if (!caVat) { if (eg.ContainedInRect(min, max)) el.Transform(p => p + doi); }
                    else if (Trong(el.Center, min, max)) el.Transform(p => p + doi); // Dịch trọn
                    else
                    {
                        // ❷ Elip: có điểm đặc trưng (hai đầu trục lớn, trục nhỏ) trong vùng thì
                        // giữ nguyên; không thì Dịch trọn.
                        var aTru = eg.MajorAxisUnit * eg.MajorRadius;
                        var bTru = eg.MinorAxisUnit * eg.MinorRadius;
                        // Any of the four axis end points inside the window keeps the ellipse in
                        // place; only with none inside is it moved whole.
                        if (new[] { eg.Center + aTru, eg.Center - aTru, eg.Center + bTru, eg.Center - bTru }
                                .Any(p => Trong(p, min, max))) break;
                        el.Transform(p => p + doi);
                    }
                    break;
                case CadEllipse el3 when goc is CadEllipse eg3 && !eg3.IsFull:
                    bool e1 = Trong(eg3.StartPoint, min, max), e2 = Trong(eg3.EndPoint, min, max);
                    if (e1 && e2) { el3.Transform(p => p + doi); break; } // trọn vùng = Dịch
                    if (e1 || e2) { KeoCungElip(el3, eg3, e1, doi); break; }
                    // With neither end inside but the centre inside, the arc stays put even when
                    // caVat is set.
                    if (Trong(eg3.Center, min, max)) break;
                    VatTroon(); // ❷ không đầu nào và cũng không tâm trong vùng
                    break;
                case CadSpline sp when goc is CadSpline spg:
                    // Control points are tested on the original only when the counts match; index
                    // i walks both lists.
                    var dieuKhien = spg.ControlPoints.Count == sp.ControlPoints.Count ? spg : sp;
                    bool dd = false;
                    for (int i = 0; i < sp.ControlPoints.Count; i++)
                        if (Trong(dieuKhien.ControlPoints[i], min, max)) { sp.ControlPoints[i] += doi; dd = true; }
                    if (!dd) VatTroon(); // ❷ không điểm điều khiển nào trong vùng
                    break;
                case CadDimension dim:
                    // ❺ kích thước không kéo được điểm nào theo khung thì xử lý như vật không bị cắt.
                    if (dim.IntersectsRect(min, max) && dim.KeoTheoKhung(p => Trong(p, min, max), doi) > 0) break;
                    VatTroon();
                    break;
                default:
                    // ❷ Vật khác: caVat thì Dịch nguyên vẹn, không thì kéo giãn chung.
                    if (caVat) { v.Transform(p => p + doi); break; }
                    // With caVat off, other kinds go to the general stretch for this one entity.
                    GalbeLix.Core.Commands.ModifyGeometry.StretchEntities(new[] { v }, min, max, doi);
                    break;
            }
        }

        /// <summary>❺-bis Đa tuyến: kéo các đỉnh trong vùng, bulge chỉnh theo tỉ lệ dây cung cũ/mới;
        /// không đỉnh nào trong vùng thì chỉ Dịch trọn khi caVat.</summary>
        private static void KeoDaTuyen(CadPolyline pl, CadPolyline goc, Vec2 min, Vec2 max, Vec2 doi, bool caVat)
        {
            int n = pl.Vertices.Count;
            // Snapshot of vertex positions before moving, used for the old chord lengths below.
            var cu = pl.Vertices.ToList();
            bool daKeo = false;
            for (int i = 0; i < n; i++)
                if (Trong(goc.Vertices[i], min, max)) { pl.Vertices[i] += doi; daKeo = true; }
            if (!daKeo) { if (caVat) pl.Transform(p => p + doi); return; } // Dịch trọn = khớp AutoCAD
            // An open polyline with n vertices has n-1 segments; a closed one also has the wrap
            // segment n-1 to 0.
            int segs = pl.IsClosed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                double bg = pl.BulgeAt(i);
                if (System.Math.Abs(bg) < 1e-15) continue;
                int j = (i + 1) % n;
                double cuL = Vec2.Distance(cu[i], cu[j]);
                double moiL = Vec2.Distance(pl.Vertices[i], pl.Vertices[j]);
                if (cuL < Nho || moiL < Nho) continue;
                // Scaling the bulge by old/new chord keeps the arc's sagitta. Example: bulge 0.5,
                // chord 10 stretched to 20 gives 0.25.
                pl.SetBulgeAt(i, bg * cuL / moiL);
            }
        }

        /// <summary>❺ Cung bị cắt: đầu trong vùng kéo theo, đầu kia giữ nguyên; điểm giữa mới đặt
        /// trên trung trực dây cung mới, cách trung điểm đúng khoảng cách đỉnh cung gốc.</summary>
        private static void KeoCung(CadArc a, CadArc goc, bool dauDi, Vec2 doi)
        {
            // ❷ Đỉnh cung là điểm chia đôi cung gốc.
            var dinh = DinhCung(goc);
            var truc0 = goc.End - goc.Start;
            // With no circle through the arc or with coincident ends, only the moving end is
            // shifted and Mid is left unchanged.
            if (dinh is not { } mo || truc0.Length < Nho)
            {
                if (dauDi) a.Start = goc.Start + doi;
                else a.End = goc.End + doi;
                return;
            }
            var u0 = truc0.Normalized();
            // Signed offset of the arc's apex from the chord midpoint, measured on the chord
            // normal; its sign keeps the arc bulging to the same side.
            double huong = Vec2.Dot(mo - (goc.Start + goc.End) * 0.5, u0.Perp());
            var dau = dauDi ? goc.Start + doi : goc.Start;
            var cuoi = dauDi ? goc.End : goc.End + doi;
            var truc1 = cuoi - dau;
            // If the stretch makes both ends meet, the old chord direction supplies the normal.
            var u1 = truc1.Length < Nho ? u0 : truc1.Normalized(); // ❷ hai đầu đè nhau: giữ hướng cũ
            a.Start = dau;
            a.End = cuoi;
            a.Mid = (dau + cuoi) * 0.5 + u1.Perp() * huong;
        }

        private static Vec2? DinhCung(CadArc c)
        {
            if (!c.TryGetCircle(out var tam, out var ban)) return null;
            // Wraps any angle into [0, 2π); for example, -π/2 becomes 3π/2.
            double Duong(double f) => ((f % (2 * System.Math.PI)) + 2 * System.Math.PI) % (2 * System.Math.PI);
            double G(Vec2 p) => System.Math.Atan2(p.Y - tam.Y, p.X - tam.X);
            double quay = Duong(G(c.End) - G(c.Start)); // chiều đi cung bản gốc (CCW)
            double phaiQua = Duong(G(c.Mid) - G(c.Start));
            // If Mid lies within the counter-clockwise sweep from Start to End, the apex is at
            // half that sweep; otherwise the arc runs clockwise and half the complementary sweep
            // is used.
            double t = phaiQua <= quay ? G(c.Start) + quay / 2 : G(c.Start) - (2 * System.Math.PI - quay) / 2;
            return tam + new Vec2(System.Math.Cos(t), System.Math.Sin(t)) * ban;
        }

        /// <summary>❺ Cung elip bị cắt: biến đổi affine giữ đầu neo, đưa đầu bị cắt tới vị trí mới
        /// rồi tìm lại trục chính của elip sau biến đổi.</summary>
        private static void KeoCungElip(CadEllipse e, CadEllipse goc, bool dauDi, Vec2 doi)
        {
            var dau = dauDi ? goc.EndPoint : goc.StartPoint;   // đầu NEO giữ nguyên
            var cu = dauDi ? goc.StartPoint : goc.EndPoint;    // đầu bị cắt (chưa kéo)
            var moi = cu + doi;                                // đầu sau khi kéo
            var truc0 = cu - dau;                              // giao tuyến bản gốc
            var truc1 = moi - dau;                             // giao tuyến sau kéo
            // A degenerate chord before or after the stretch makes the map undefined, so the arc
            // is just moved whole.
            if (truc0.Length < Nho || truc1.Length < Nho) { e.Transform(p => p + doi); return; }
            var u = truc0.Normalized();
            var u2 = truc1.Normalized();
            double k = truc1.Length / truc0.Length;            // hệ số phóng trên trục u
            // The map scales by k along the old chord direction u, keeps the perpendicular
            // component, and turns u onto u2. Points are taken relative to the anchor.
            Vec2 Bien(Vec2 q) => u2 * (k * Vec2.Dot(q, u)) + u2.Perp() * Vec2.Dot(q, u.Perp());
            // Hai bán trục liên hợp sau biến đổi → quay góc g để được trục chính; nếu trục nhỏ
            // dài hơn thì đổi vai hai trục (quay thêm π/2).
            var aTru = Bien(goc.MajorAxisUnit * goc.MajorRadius);
            var bTru = Bien(goc.MinorAxisUnit * goc.MinorRadius);
            // Angle that makes the two mapped conjugate semi-axes perpendicular, giving the
            // principal axes.
            double g = 0.5 * System.Math.Atan2(2 * Vec2.Dot(aTru, bTru),
                                               Vec2.Dot(aTru, aTru) - Vec2.Dot(bTru, bTru));
            var aTru2 = aTru * System.Math.Cos(g) + bTru * System.Math.Sin(g);
            var bTru2 = bTru * System.Math.Cos(g) - aTru * System.Math.Sin(g);
            double doiVai = g;
            // The swap negates the old major axis so the pair keeps its handedness.
            if (bTru2.Length > aTru2.Length) { (aTru2, bTru2) = (bTru2, aTru2 * -1); doiVai += System.Math.PI / 2; }
            var c = dau + Bien(goc.Center - dau);              // tâm: giữ dau, quay+co theo biến đổi
            e.Center = c;
            e.MajorAxisEnd = c + aTru2;
            e.MinorRadius = bTru2.Length;
            e.StartParam = goc.StartParam - doiVai;            // tham số theo trục sau đổi vai
            // The sweep is kept from the original, so the arc spans the same parameter range after
            // the axis rotation.
            e.EndParam = goc.StartParam - doiVai + goc.Sweep;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
namespace GalbeLix.Core.Commands
{
    public static class TrimExtendOps
    {
        /// <summary>
        /// EdgeMode is shown as Extend only when it equals 1. Every other value shows as None.
        /// </summary>
        public static void EchoSettings(CommandContext ctx) => ctx.Msg($"Cài đặt hiện tại: Projection={ctx.Settings.ProjMode}, " + $"Edge={(ctx.Settings.EdgeMode == 1 ? "Extend" : "None")}, " + $"Mode={TrimExtendModeCommand.Format(ctx.Settings.TrimExtendMode)}");
        /// <summary>
        /// Any TrimExtendMode other than 0 counts as quick mode.
        /// </summary>
        public static bool IsQuick(CommandContext ctx) => ctx.Settings.TrimExtendMode != 0;
        public static List<CadLine> AllCutters(CommandContext ctx) => SegmentsOf(ctx.Document.ActiveEntities);

        /// <summary>Chuyển các đối tượng thành tập cạnh để tham chiếu. Đa tuyến thành các đoạn
        /// của nó, cung và đường tròn thành đa giác xấp xỉ, đường vô hạn và tia thành
        /// đoạn hữu hạn rất dài.</summary>
        public static List<CadLine> SegmentsOf(IEnumerable<Entity> entities)
        {
            List<CadLine> canh = [];
            foreach (Entity e in entities)
            {
                AddCutterSegments(canh, e);
            }
            return canh;
        }
        public static bool LaDaoDuoc(Entity e) => e is CadLine or CadPolyline or CadArc or CadCircle or CadXline or CadRay;

        private static void AddCutterSegments(List<CadLine> canh, Entity e)
        {
            switch (e)
            {
                case CadLine line:
                    canh.Add(line);
                    return;
                case CadPolyline pl:
                    {
                        /* Đa tuyến có cung được làm phẳng thành các đoạn ngắn;
                        không có cung thì dùng thẳng các đỉnh.                    */
                        List<Vec2> pts = pl.HasArcs ? pl.Flatten() : pl.Vertices;
                        NoiDiem(canh, pts, pl.IsClosed, pl.Id);
                        return;
                    }
                case CadArc arc:
                    // An arc is cut into 32 sampled chords and left open.
                    NoiDiem(canh, arc.SamplePoints(32), false, arc.Id);
                    return;
                case CadCircle circle:
                    {
                        // A circle becomes 32 chords. The loop runs to i = n, so the last point
                        // repeats the first and closes the ring. For that reason khep is false.
                        const int n = 32;
                        List<Vec2> pts = new(n + 1);
                        for (int i = 0; i <= n; i++)
                        {
                            double a = i * 2 * Math.PI / n;
                            pts.Add(new Vec2(circle.Center.X + circle.Radius * Math.Cos(a), circle.Center.Y + circle.Radius * Math.Sin(a)));
                        }
                        NoiDiem(canh, pts, false, circle.Id);
                        return;
                    }
                case CadXline xl:
                    {
                        /* Đường vô hạn được thay bằng một đoạn rất dài quanh điểm gốc. */
                        (Vec2 s, Vec2 t) = xl.ClippedSegment(1e6);
                        canh.Add(new CadLine { Id = xl.Id, Start = s, End = t });
                        return;
                    }
                case CadRay ray:
                    {
                        /* Tia được thay bằng một đoạn rất dài bắt đầu từ gốc của nó. */
                        (Vec2 s, Vec2 t) = ray.ClippedSegment(1e6);
                        canh.Add(new CadLine { Id = ray.Id, Start = s, End = t });
                        return;
                    }
            }
        }
        private static void NoiDiem(List<CadLine> canh, IReadOnlyList<Vec2> v, bool khep, Guid chu)
        {
            for (int i = 0; i + 1 < v.Count; i++)
            {
                // Coincident consecutive points would give zero-length edges, so they are skipped.
                if (Vec2.Distance(v[i], v[i + 1]) < 1e-9)
                {
                    continue;
                }
                canh.Add(new CadLine { Id = chu, Start = v[i], End = v[i + 1] });
            }
            // The closing edge is added only for more than two points and when the last point is
            // not already the first. This avoids a duplicate or degenerate edge.
            if (khep && v.Count > 2 && Vec2.Distance(v[^1], v[0]) > 1e-9)
            {
                canh.Add(new CadLine { Id = chu, Start = v[^1], End = v[0] });
            }
        }
        public static List<CadLine> AllLines(CommandContext ctx) => [.. ctx.Document.ActiveEntities.OfType<CadLine>()];
        public static CadLine? NearestLine(CommandContext ctx, Vec2 point)
        {
            // The pick tolerance is the pick box in world units. A pick box below 1 is raised to
            // 1, so the tolerance is never less than one camera scale unit.
            double tol = ctx.Camera.Scale * Math.Max(1, ctx.Settings.PickBox);
            return AllLines(ctx).Select(l => (l, d: CadLine.PointToSegmentDistance(point, l.Start, l.End))).Where(x => x.d <= tol).OrderBy(x => x.d).Select(x => x.l).FirstOrDefault();
        }
        /// <summary>Đối tượng cắt được gần điểm trỏ nhất trong tầm chọn, bỏ qua lớp bị khóa.</summary>
        public static Entity? NearestTarget(CommandContext ctx, Vec2 point)
        {
            double tol = ctx.Camera.Scale * Math.Max(1, ctx.Settings.PickBox);
            Entity? gan = null;
            double kc = double.MaxValue;
            foreach (Entity e in ctx.Document.ActiveEntities)
            {
                if (!LaDaoDuoc(e) || ctx.Document.IsOnLockedLayer(e) || !e.HitTest(point, tol))
                {
                    continue;
                }
                double d = KhoangCachToi(e, point);
                // The tolerance lets a later entity at the same distance replace an earlier one,
                // so a tie goes to the last hit in document order. Math.Min keeps kc from creeping
                // upward through a chain of near-ties.
                if (d <= kc + 1e-9)
                {
                    kc = Math.Min(kc, d);
                    gan = e;
                }
            }
            return gan;
        }
        public static double KhoangCachToi(Entity e, Vec2 p) => e switch
        {
            CadLine l => CadLine.PointToSegmentDistance(p, l.Start, l.End),
            CadCircle c => Math.Abs(Vec2.Distance(p, c.Center) - c.Radius),
            CadXline x => CadXline.PointToLineDistance(p, x.Point, x.Direction),
            CadRay r => CadRay.PointToRayDistance(p, r.Point, r.Direction),
            CadArc a => ARcDist(a, p),
            CadPolyline pl when pl.Vertices.Count >= 2 => PolyDist(pl, p),
            _ => double.MaxValue,
        };
        private static double ARcDist(CadArc a, Vec2 p)
        {
            List<Vec2> pts = a.SamplePoints(32);
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                best = Math.Min(best, CadLine.PointToSegmentDistance(p, pts[i], pts[i + 1]));
            }
            return best;
        }
        private static double PolyDist(CadPolyline pl, Vec2 p)
        {
            double best = double.MaxValue;
            // A closed polyline also measures the wrap-around segment from the last vertex back to
            // the first.
            int n = pl.Vertices.Count, cap = pl.IsClosed ? n : n - 1;
            for (int i = 0; i < cap; i++)
            {
                best = Math.Min(best, CadLine.PointToSegmentDistance(p,
                    pl.Vertices[i], pl.Vertices[(i + 1) % n]));
            }
            return best;
        }
        /// <summary>
        /// Một lần TRIM tại điểm trỏ: lấy đối tượng gần nhất và cắt theo loại của nó
        /// (đoạn thẳng, đa tuyến không có cung, đường tròn, cung, đường vô hạn, tia).
        /// </summary>
        public static bool TryTrimAt(CommandContext ctx, Vec2 point, IReadOnlyList<CadLine>? cutters = null)
        {
            Entity? target = NearestTarget(ctx, point);
            IReadOnlyList<CadLine> tap = cutters ?? AllCutters(ctx);
            // Edge projection counts only when EdgeMode is 1 and the projection mode is not None.
            // Either one alone leaves the cutting edges at their real length.
            bool edge = ctx.Settings.EdgeMode == 1 && ctx.Settings.ProjMode != ProjMode.None;
            switch (target)
            {
                case CadLine line:
                    // The caller's cutters are passed on as given. When they are null, TryTrimLine
                    // builds its own set.
                    return TryTrimLine(ctx, line, point, cutters);
                case CadPolyline pl:
                    if (pl.HasArcs)
                    {
                        ctx.Msg("TRIM: chưa cắt được polyline có đoạn cong.");
                        return false;
                    }
                    if (!TrimCurveGeometry.TryTrimPolyline(pl, point, tap, edge, out List<CadPolyline> manh))
                    {
                        return false;
                    }
                    ThayThe(ctx, pl, manh, "TRIM");
                    return true;
                case CadCircle circle:
                    if (!TrimCurveGeometry.TryTrimCircle(circle, point, tap, edge, out CadArc? cung) || cung is null)
                    {
                        return false;
                    }
                    ThayThe(ctx, circle, [cung], "TRIM");
                    return true;
                case CadXline or CadRay:
                    return TryTrimDuongVoHan(ctx, target, point, tap, edge);
                case CadArc arc:
                    if (!TrimCurveGeometry.TryTrimArc(arc, point, tap, edge, out List<CadArc> carc))
                    {
                        return false;
                    }
                    ThayThe(ctx, arc, carc, "TRIM");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Cắt đường vô hạn hay tia bằng cùng cơ chế như đoạn thẳng
        /// (<see cref="ModifyGeometry.TryQuickTrimLine"/>) trên một đoạn rất dài thay thế.
        /// Mảnh còn chạm đầu xa thành tia, mảnh còn chạm đầu sau của đường vô hạn thành
        /// tia ngược hướng, mảnh ở giữa thành đoạn thẳng.
        /// </summary>
        private static bool TryTrimDuongVoHan(CommandContext ctx, Entity target, Vec2 point,
            IReadOnlyList<CadLine> edges, bool extendEdges)
        {
            // This span matches the 1e6 used in SegmentsOf, so a trimmed infinite entity and its
            // cutting edges have the same reach.
            const double span = 1e6;
            (Vec2 gocTia, Vec2 huong, bool laTia) = target switch
            {
                CadXline xl => (xl.Point, xl.Direction, false),
                CadRay ray => (ray.Point, ray.Direction, true),
                _ => (default, default, false),
            };
            // A zero direction cannot give a segment or a ray, so the target is left unchanged.
            if (huong.Length < 1e-12)
            {
                return false;
            }
            CadLine doan = new()
            {
                Id = target.Id,
                // Tia bắt đầu ở gốc của nó; đường vô hạn kéo về cả hai phía.
                Start = laTia ? gocTia : gocTia - huong * span,
                End = gocTia + huong * span,
            };
            if (!ModifyGeometry.TryQuickTrimLine(doan, point, edges, extendEdges, out bool haiManh,
                    out Vec2 s0, out Vec2 e0, out Vec2 s1, out Vec2 e1, 0.001))
            {
                return false;
            }
            List<(Vec2 Start, Vec2 End)> manh = new() { (s0, e0) };
            if (haiManh)
            {
                manh.Add((s1, e1));
            }
            List<Entity> moi = [];
            foreach ((Vec2 start, Vec2 end) in manh)
            {
                bool giuDauNguon = Vec2.Distance(start, doan.Start) < 1e-6;
                // Example for an xline through (0,0) with direction (1,0), cut at x = 5. The piece
                // (5,0)…(1e6,0) touches the far end and becomes a ray from (5,0). The piece
                // (-1e6,0)…(5,0) becomes a ray from (5,0) pointing (-1,0).
                Entity ketQua = Vec2.Distance(end, doan.End) < 1e-6
                    ? /* Mảnh còn chạm đầu xa: tia từ điểm đầu của mảnh. */
                      new CadRay { Point = start, Direction = huong }
                    : (giuDauNguon && !laTia)
                        // Mảnh còn chạm đầu sau của đường vô hạn: tia ngược hướng từ điểm cắt.
                        ? new CadRay { Point = end, Direction = huong * -1 }
                    // Mảnh nằm giữa hai điểm cắt: đoạn thẳng.
                        : new CadLine { Start = start, End = end };
                // The new pieces are fresh entities, so shared attributes are copied over from the
                // original.
                target.ChepThuocTinhChungSang(ketQua);
                moi.Add(ketQua);
            }
            ThayThe(ctx, target, moi, "TRIM");
            return true;
        }

        /// <summary>
        /// Thay đối tượng cũ bằng các mảnh mới trong construct đang hoạt động,
        /// kèm một bước hoàn tác/làm lại.
        /// </summary>
        private static void ThayThe(CommandContext ctx, Entity cu, IReadOnlyList<Entity> moi, string tenLenh)
        {
            // This throws before anything is removed, so a missing construct leaves the document
            // unchanged.
            Construct construct = ctx.Document.ActiveConstruct ?? throw new InvalidOperationException("Không có construct active.");
            // The old entity is removed before the pieces are added. Undo reverses this exactly,
            // and redo repeats it, always working on the same object references.
            construct.Entities.Remove(cu);
            foreach (Entity e in moi)
            {
                construct.Entities.Add(e);
            }
            // The spatial index is invalidated after each change to the list, including inside
            // undo and redo, so later hit tests see the new set.
            ctx.Document.InvalidateSpatialIndex();
            ctx.Undo.Push(new LambdaUndo(tenLenh, () =>
            {
                foreach (Entity e in moi)
                {
                    construct.Entities.Remove(e);
                }
                construct.Entities.Add(cu);
                ctx.Document.InvalidateSpatialIndex();
                ctx.Redraw();
            }, () =>
            {
                construct.Entities.Remove(cu);
                foreach (Entity e in moi)
                {
                    construct.Entities.Add(e);
                }
                ctx.Document.InvalidateSpatialIndex();
                ctx.Redraw();
            }));
            ctx.Redraw();
        }
        /// <summary>
        /// TRIM một đoạn thẳng xác định tại điểm trỏ. Khi chỉ còn một mảnh thì sửa
        /// trực tiếp đoạn cũ; khi bị cắt thành hai mảnh thì thay đoạn cũ bằng hai bản
        /// sao mang thuộc tính của nó.
        /// </summary>
        public static bool TryTrimLine(CommandContext ctx, CadLine target, Vec2 point, IReadOnlyList<CadLine>? cutters)
        {
            IReadOnlyList<CadLine> tap = cutters ?? AllCutters(ctx);
            if (tap.Count == 0) { return false; }
            bool edge = ctx.Settings.EdgeMode == 1 && ctx.Settings.ProjMode != ProjMode.None;
            if (!ModifyGeometry.TryQuickTrimLine(target, point, tap, edge, out bool haiManh,
                    out Vec2 s0, out Vec2 e0, out Vec2 s1, out Vec2 e1, 0.001))
            {
                return false;
            }
            // With a single piece, the line is edited in place. It keeps its identity, and a
            // geometry undo stores before and after clones.
            if (!haiManh)
            {
                Entity truoc = target.CloneEntity();
                target.Start = s0;
                target.End = e0;
                ctx.PushGeometryUndo(target, truoc, target.CloneEntity(), "TRIM");
                ctx.Redraw();
                return true;
            }
            Construct? construct = ctx.Document.ActiveConstruct;
            if (construct is null) { return false; }
            // Clones carry the original's attributes. Only their endpoints are overwritten with
            // the two pieces.
            CadLine trai = (CadLine)target.CloneEntity();
            trai.Start = s0;
            trai.End = e0;
            CadLine phai = (CadLine)target.CloneEntity();
            phai.Start = s1;
            phai.End = e1;
            construct.Entities.Remove(target);
            construct.Entities.Add(trai);
            construct.Entities.Add(phai);
            ctx.Document.InvalidateSpatialIndex();
            ctx.Undo.Push(new LambdaUndo("TRIM", () =>
            {
                construct.Entities.Remove(trai);
                construct.Entities.Remove(phai);
                construct.Entities.Add(target);
                ctx.Document.InvalidateSpatialIndex();
                ctx.Redraw();
            }, () =>
            {
                construct.Entities.Remove(target);
                construct.Entities.Add(trai);
                construct.Entities.Add(phai);
                ctx.Document.InvalidateSpatialIndex();
                ctx.Redraw();
            }));
            ctx.Redraw();
            return true;
        }

        /// <summary>
        /// EXTEND đối tượng gần điểm trỏ nhất. Đoạn thẳng kéo dài đầu gần điểm trỏ hơn;
        /// đa tuyến không có cung và cung được kéo bằng <see cref="TrimCurveGeometry"/>.
        /// Các loại khác trả về false.
        /// </summary>
        public static bool TryExtendAt(CommandContext ctx, Vec2 point, IReadOnlyList<CadLine>? boundaries = null)
        {
            Entity? target = NearestTarget(ctx, point);
            IReadOnlyList<CadLine> bien = boundaries ?? AllCutters(ctx);
            bool edge = ctx.Settings.EdgeMode == 1 && ctx.Settings.ProjMode != ProjMode.None;
            switch (target)
            {
                case CadLine line:
                    return TryExtendLine(ctx, line, point, boundaries);
                case CadPolyline pl:
                    if (pl.HasArcs)
                    {
                        ctx.Msg("EXTEND: chưa kéo dài được polyline có đoạn cong.");
                        return false;
                    }
                    if (!TrimCurveGeometry.TryExtendPolyline(pl, point, bien, edge, out int chiSo, out Vec2 diem))
                    {
                        return false;
                    }
                    Entity truocPl = pl.CloneEntity();
                    // Only the vertex chosen by the geometry routine moves. The before clone lets
                    // undo restore it.
                    pl.Vertices[chiSo] = diem;
                    ctx.PushGeometryUndo(pl, truocPl, pl.CloneEntity(), "EXTEND");
                    ctx.Redraw();
                    return true;
                case CadArc arc:
                    if (!TrimCurveGeometry.TryExtendArc(arc, point, bien, edge, out CadArc? moi) || moi is null)
                    {
                        return false;
                    }
                    Entity truocArc = arc.CloneEntity();
                    // Start, Mid and End are copied onto the existing arc, so it keeps its
                    // identity and attributes.
                    arc.Start = moi.Start;
                    arc.Mid = moi.Mid;
                    arc.End = moi.End;
                    ctx.PushGeometryUndo(arc, truocArc, arc.CloneEntity(), "EXTEND");
                    ctx.Redraw();
                    return true;
                default:
                    /* Đường tròn, đường vô hạn và tia không có đầu mút để kéo dài. */
                    return false;
            }
        }
        /// <summary>
        /// Kéo dài đầu mút gần điểm trúng hơn tới biên gần nhất, hướng lấy từ đầu mút xa sang đầu mút gần.
        /// </summary>
        public static bool TryExtendLine(CommandContext ctx, CadLine target, Vec2 point, IReadOnlyList<CadLine>? boundaries)
        {
            IReadOnlyList<CadLine> bien = boundaries ?? AllCutters(ctx);
            if (bien.Count == 0) { return false; }
            // When the pick is equidistant from both ends, the End is the one extended.
            bool diemGanDau = Vec2.Distance(point, target.Start) < Vec2.Distance(point, target.End);
            Vec2 mutGan = diemGanDau ? target.Start : target.End;
            Vec2 mutXa = diemGanDau ? target.End : target.Start;
            // The direction runs from the far end toward the near end, so extension continues past
            // the picked end. A zero-length line gives a direction below 1e-9 and is rejected.
            Vec2 huong = (mutGan - mutXa).Normalized();
            if (huong.Length < 1e-9) { return false; }
            bool edge = ctx.Settings.EdgeMode == 1 && ctx.Settings.ProjMode != ProjMode.None;
            if (!TrimCurveGeometry.GiaoGanNhatTheoTia(mutGan, huong, bien, edge, target.Id, out Vec2 giao))
            {
                return false;
            }
            Entity truoc = target.CloneEntity();
            // Only the picked end moves, and the other endpoint stays put.
            if (diemGanDau) { target.Start = giao; } else { target.End = giao; }
            ctx.PushGeometryUndo(target, truoc, target.CloneEntity(), "EXTEND");
            ctx.Redraw();
            return true;
        }

        /// <summary>
        /// Trim/extend mọi đoạn thẳng cắt qua một đường rào, mỗi đoạn một bước hoàn tác.
        /// Trả về số đoạn thay đổi.
        /// </summary>
        public static int ApplyFence(CommandContext ctx, IReadOnlyList<Vec2> fence, bool trim, IReadOnlyList<CadLine>? edges = null)
        {
            // A fence needs at least two points to form a segment. Otherwise nothing changes.
            if (fence.Count < 2) { return 0; }
            List<(CadLine Line, Vec2 Point)> hits = [];
            foreach (CadLine line in AllLines(ctx))
            {
                for (int i = 0; i + 1 < fence.Count; i++)
                {
                    // The loop stops at the first fence segment that crosses the line. Each line
                    // is therefore trimmed or extended once, at that first crossing.
                    if (SnapEngine.TryIntersect(line.Start, line.End, fence[i], fence[i + 1], out Vec2 at))
                    {
                        hits.Add((line, at));
                        break;
                    }
                }
            }
            return ApplyToEach(ctx, hits, trim, edges);
        }

        /// <summary>
        /// Crossing window. Điểm kiểm tra lấy tại trung điểm của đoạn con nằm trong cửa sổ.
        /// </summary>
        public static int ApplyCrossing(CommandContext ctx, Vec2 cornerA, Vec2 cornerB, bool trim, IReadOnlyList<CadLine>? edges = null)
        {
            Vec2 min = new(Math.Min(cornerA.X, cornerB.X), Math.Min(cornerA.Y, cornerB.Y));
            Vec2 max = new(Math.Max(cornerA.X, cornerB.X), Math.Max(cornerA.Y, cornerB.Y));
            List<(CadLine Line, Vec2 Point)> hits = [];
            foreach (CadLine line in AllLines(ctx))
            {
                if (!line.IntersectsRect(min, max)) { continue; }
                hits.Add((line, InsideMidpoint(line, min, max)));
            }
            return ApplyToEach(ctx, hits, trim, edges);
        }
        private static Vec2 InsideMidpoint(CadLine line, Vec2 min, Vec2 max)
        {
            Vec2 d = line.End - line.Start;
            double t0 = 0, t1 = 1;
            // These are the four Liang–Barsky tests against the window's left, right, bottom and
            // top edges. They narrow [t0, t1] to the part of the line inside the rectangle.
            if (!ClipTest(-d.X, line.Start.X - min.X, ref t0, ref t1) || !ClipTest(d.X, max.X - line.Start.X, ref t0, ref t1)
                || !ClipTest(-d.Y, line.Start.Y - min.Y, ref t0, ref t1) || !ClipTest(d.Y, max.Y - line.Start.Y, ref t0, ref t1))
            {
                // If clipping rejects the line, the midpoint of the whole line is used instead.
                return new Vec2((line.Start.X + line.End.X) / 2, (line.Start.Y + line.End.Y) / 2);
            }
            // Example: with t0 = 0.25 and t1 = 0.75, the pick point is at t = 0.5 along the line,
            // which is the middle of the part inside the window.
            return line.Start + d * ((t0 + t1) / 2);
        }
        private static int ApplyToEach(CommandContext ctx, IReadOnlyList<(CadLine Line, Vec2 Point)> hits, bool trim, IReadOnlyList<CadLine>? edges)
        {
            int changed = 0;
            foreach ((CadLine line, Vec2 at) in hits)
            {
                if (ctx.Document.IsOnLockedLayer(line)) { continue; }
                // Each line pushes its own undo step, so undoing a fence or window reverts one
                // line at a time. The count includes only lines that actually changed.
                if (trim ? TryTrimLine(ctx, line, at, edges) : TryExtendLine(ctx, line, at, edges)) { changed++; }
            }
            return changed;
        }
        /// <summary>Xóa đối tượng gần điểm trỏ.</summary>
        public static bool TryEraseAt(CommandContext ctx, Vec2 point)
        {
            // Erase picks through SelectionService with its own aperture, not the trim pick box.
            double apertureWorld = Core.Drafting.KhauDoBatDiem.ChonDoiTuong(ctx.Camera, ctx.Settings);
            Entity? target = SelectionService.PickEntity(ctx.Document, point, apertureWorld, ctx.Settings, false, false, false);
            if (target is null) { return false; }
            EraseCommand.ApplyErase(ctx, [target]);
            return true;
        }
        public static bool TrySetProject(string answer, CommandContext ctx)
        {
            // The options are tried in order: None, then UCS, then View. Unrecognised input leaves
            // the mode unchanged and returns false, so the caller can ask again.
            if (FilletCommand.OptionIs(answer, "N", "NONE")) { ctx.Settings.ProjMode = ProjMode.None; }
            else if (FilletCommand.OptionIs(answer, "U", "UCS")) { ctx.Settings.ProjMode = ProjMode.Ucs; }
            else if (FilletCommand.OptionIs(answer, "V", "VIEW")) { ctx.Settings.ProjMode = ProjMode.View; }
            else { return false; }
            ctx.Msg($"Projection = {ctx.Settings.ProjMode}.");
            return true;
        }

        /// <summary>Một bước cắt Liang–Barsky theo một biên.</summary>
        internal static bool ClipTest(double p, double q, ref double t0, ref double t1)
        {
            // When the segment is parallel to this edge, there is no crossing. It is inside
            // exactly when q is not negative.
            if (Math.Abs(p) < 1e-12)
            {
                return q >= 0;
            }
            // r is the parameter where the line crosses the edge. For example, p = -2 and q = 1
            // give r = -0.5. A negative p means entering, which raises t0. A positive p means
            // leaving, which lowers t1. If the range empties, the test fails.
            double r = q / p;
            if (p < 0)
            {
                if (r > t1)
                {
                    return false;
                }
                if (r > t0)
                {
                    t0 = r;
                }
            }
            else
            {
                if (r < t0)
                {
                    return false;
                }
                if (r < t1)
                {
                    t1 = r;
                }
            }
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// QDIM — "Quick Dimension": ghi ca CHUOI kich thuoc cho TRON bo cac hinh vua chon.
/// Workflow: chon cum -> Enter -> chi vi tri -> ca chuoi hien ra, khong phai them tung
/// kich thuoc nua.
///
/// Cac kieu chuoi:
/// <list type="bullet">
///   <item><description><b>Chain/Continuous</b> — cac doan noi duoi nhau tren cung mot hang.</description></item>
///   <item><description><b>Staggered</b>      — cac cap tu ngoai vao trong, moi cap mot hang.</description></item>
///   <item><description><b>Baseline</b>       — moi doan tinh tu chung mot diem goc.</description></item>
///   <item><description><b>Ordinate</b>       — toa do tung diem, tinh tu diem chuan.</description></item>
/// </list>
///
/// <para>
/// Diem dac trung lay theo dau mut hoac giao diem (option T). Option E cho nguoi dung
/// tu bo/them diem. Trung diem cua doan KHONG duoc lay lam diem dac trung.
/// </para>
/// </summary>
public sealed class QDimCommand : CadCommandBase
{
    public enum Series
    {
        Continuous,
        Staggered,
        Baseline,
        Ordinate,
        /// <summary>Duong vong tron — moi vong tron mot kich thuoc BAN KINH.</summary>
        Radius,
        /// <summary>Duong kinh — tuong tu, nhung ghi duong kinh.</summary>
        Diameter
    }

    private enum Step { Select, Position, AskDatum, Edit, AskSettings }

    private Step _step;
    private Series _series;
    private bool _editAdding;
    private Vec2? _datum;

    public override string Name => "QDIM";

    public override bool NhaTapChonSauKhiXong => true;

    /// <summary>Buoc dich giua cac hang kich thuoc va khoang cach mac dinh cua duong kich thuoc.</summary>
    public const double DefaultOffsetMm = 500.0;

    /// <summary>Cac hinh da chon.</summary>
    private readonly List<Entity> _picked = new List<Entity>();
    /// <summary>Nhung diem dac trung da tinh — tinh lai khi tap chon hoac che do lay diem thay doi.</summary>
    private readonly List<Vec2> _points = new List<Vec2>();

    private const double SamePointTol = 1e-6;

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        _series = Series.Continuous;
        _editAdding = false;
        _datum = null;
        _picked.Clear();
        _points.Clear();
        ctx.Msg("QDIM — chọn cả cụm rồi chỉ một vị trí là ra nguyên chuỗi kích thước");

        // Neu da CO san mot luc chon tu truoc thi vao THANG buoc chi vi tri thay vi bat chon lai.
        var preselected = ctx.Document.SelectedEntities().ToList();
        if (preselected.Count > 0)
        {
            // A preselection skips picking. Points are computed at once because OnEnter in the
            // Select step is never reached.
            _picked.AddRange(preselected);
            RecomputePoints(ctx);
            PromptPosition();
        }
        else
        {
            PromptSelect();
        }
    }

    private void PromptSelect()
    {
        _step = Step.Select;
        Prompt = _picked.Count == 0
            ? "Chọn hình cần ghi kích thước:"
            : $"Chọn hình cần ghi kích thước (Enter để xong) — đã chọn {_picked.Count}:";
    }

    private void PromptPosition()
    {
        _step = Step.Position;
        Prompt = "Chỉ vị trí đường dim hoặc [C=liên tiếp/S=so le/B=chuẩn/O=toạ độ/R=bán kính/D=đường kính/P=điểm chuẩn/E=sửa/T=cài đặt] <" + SeriesName(_series) + ">:";
    }

    public static string SeriesName(Series s) => s switch
    {
        Series.Staggered => "So le",
        Series.Baseline => "Chuẩn",
        Series.Ordinate => "Toạ độ",
        Series.Radius => "Bán kính",
        Series.Diameter => "Đường kính",
        _ => "Liên tiếp"
    };

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                if (_picked.Count == 0)
                {
                    ctx.Msg("QDIM: chưa chọn hình nào.");
                    return CommandResult.Cancelled;
                }
                // Points are rebuilt on Enter because the pick set may have grown since the last
                // computation.
                RecomputePoints(ctx);
                ctx.Msg($"QDIM: {_picked.Count} hình, {_points.Count} điểm đặc trưng.");
                PromptPosition();
                return CommandResult.Continue;
            case Step.AskDatum:
            case Step.Edit:
            case Step.AskSettings:
                // Enter o cac buoc phu quay ve buoc chi vi tri thay vi huy ca lenh
                PromptPosition();
                return CommandResult.Continue;
            // Enter at the position prompt ends the command without creating anything.
            default:
                return CommandResult.Cancelled;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input is handled exactly like Enter.
        var s = (text ?? "").Trim();
        if (s.Length == 0) return OnEnter(ctx);

        // The meaning of a letter depends on the step. E is endpoint in settings but Edit at the
        // position prompt, and R is Remove in Edit but Radius at the position prompt.
        switch (_step)
        {
            case Step.Select:
                ctx.Msg("QDIM: bấm vào hình cần ghi, hoặc Enter để xong.");
                return CommandResult.Continue;
            case Step.AskDatum:
                ctx.Msg("QDIM: chỉ một điểm làm gốc.");
                return CommandResult.Continue;
            case Step.AskSettings:
                if (FilletCommand.OptionIs(s, "E", "ENDPOINT"))
                    ctx.Settings.QdimIntersectionPriority = false;
                else if (FilletCommand.OptionIs(s, "I", "INTERSECTION"))
                    ctx.Settings.QdimIntersectionPriority = true;
                else { ctx.Msg("QDIM: trả lời E (điểm cuối) hoặc I (giao điểm)."); return CommandResult.Continue; }
                // Changing the priority rebuilds the list, so added or removed points from Edit
                // are lost.
                RecomputePoints(ctx);
                ctx.Msg($"QDIM: lấy điểm theo {(ctx.Settings.QdimIntersectionPriority ? "giao điểm" : "điểm cuối")} — {_points.Count} điểm.");
                PromptPosition();
                return CommandResult.Continue;
            case Step.Edit:
                if (FilletCommand.OptionIs(s, "A", "ADD"))
                {
                    _editAdding = true;
                    PromptEdit();
                    return CommandResult.Continue;
                }
                if (FilletCommand.OptionIs(s, "R", "REMOVE"))
                {
                    _editAdding = false;
                    PromptEdit();
                    return CommandResult.Continue;
                }
                if (FilletCommand.OptionIs(s, "X", "EXIT"))
                {
                    PromptPosition();
                    return CommandResult.Continue;
                }
                ctx.Msg("QDIM: bấm một điểm, hoặc A / R / X.");
                return CommandResult.Continue;
            default:
                return PositionOption(s, ctx);
        }
    }

    private CommandResult PositionOption(string s, CommandContext ctx)
    {
        // Series letters are checked first, so C, S, B, O, R and D never reach the P/E/T options.
        if (TryParseSeries(s, out var series)) { _series = series; PromptPosition(); return CommandResult.Continue; }
        if (FilletCommand.OptionIs(s, "P", "DATUMPOINT"))
        {
            // AutoCAD: "Specifies the datum point for baseline and ordinate dimensions".
            _step = Step.AskDatum;
            Prompt = "Chỉ điểm chuẩn mới:";
            return CommandResult.Continue;
        }
        if (FilletCommand.OptionIs(s, "E", "EDIT"))
        {
            _editAdding = false;
            PromptEdit();
            return CommandResult.Continue;
        }
        if (FilletCommand.OptionIs(s, "T", "SETTINGS"))
        {
            _step = Step.AskSettings;
            Prompt = "Ưu tiên lấy điểm [E=điểm cuối/I=giao điểm] <" +
                (ctx.Settings.QdimIntersectionPriority ? "Giao điểm" : "Điểm cuối") + ">:";
            return CommandResult.Continue;
        }
        ctx.Msg("QDIM: chỉ một điểm, hoặc một trong các chữ trong ngoặc vuông.");
        return CommandResult.Continue;
    }

    private void PromptEdit()
    {
        _step = Step.Edit;
        Prompt = _editAdding
            ? $"Bấm điểm cần thêm, hoặc [R=bỏ điểm/X=xong] — đang có {_points.Count}:"
            : $"Bấm điểm cần bỏ, hoặc [A=thêm điểm/X=xong] — đang có {_points.Count}:";
    }

    public static bool TryParseSeries(string s, out Series series)
    {
        // The out value is Continuous whenever parsing fails. Callers must check the return value.
        series = Series.Continuous;
        if (FilletCommand.OptionIs(s, "C", "CONTINUOUS")) { series = Series.Continuous; return true; }
        if (FilletCommand.OptionIs(s, "S", "STAGGERED")) { series = Series.Staggered; return true; }
        if (FilletCommand.OptionIs(s, "B", "BASELINE")) { series = Series.Baseline; return true; }
        if (FilletCommand.OptionIs(s, "O", "ORDINATE")) { series = Series.Ordinate; return true; }
        if (FilletCommand.OptionIs(s, "R", "RADIUS")) { series = Series.Radius; return true; }
        if (FilletCommand.OptionIs(s, "D", "DIAMETER")) { series = Series.Diameter; return true; }
        return false;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
            {
                var hit = SelectionService.PickEntity(ctx.Document, point, ImpliedSelect.PickTol(ctx), ctx.Settings);
                if (hit == null) { ctx.Msg("QDIM: chưa trúng hình nào."); return CommandResult.Continue; }
                // Duplicates are detected by Id, so clicking the same shape twice does not double
                // its points.
                if (_picked.Any(e => e.Id == hit.Id)) { ctx.Msg("QDIM: hình này đã chọn rồi."); return CommandResult.Continue; }
                _picked.Add(hit);
                PromptSelect();
                return CommandResult.Continue;
            }
            case Step.AskDatum:
                _datum = point;
                ctx.Msg($"QDIM: gốc mới ({point.X:0.##}, {point.Y:0.##}).");
                PromptPosition();
                return CommandResult.Continue;
            case Step.Edit:
                return OnEditPoint(point, ctx);
            default:
                return Build(point, ctx);
        }
    }

    private CommandResult OnEditPoint(Vec2 point, CommandContext ctx)
    {
        if (_editAdding)
        {
            // Adding a point within 1e-6 of an existing one is refused, which keeps the list free
            // of duplicates, the same as AddPoint.
            if (_points.Any(p => Vec2.Distance(p, point) < SamePointTol))
                ctx.Msg("QDIM: điểm này đã có.");
            else
                _points.Add(point);
            PromptEdit();
            return CommandResult.Continue;
        }

        // Bo diem gan nhat cho vua bam; bam xa moi diem dac trung thi bao loi.
        int idx = -1;
        double best = double.MaxValue;
        for (int i = 0; i < _points.Count; i++)
        {
            var d = Vec2.Distance(_points[i], point);
            if (d < best) { best = d; idx = i; }
        }
        // An empty point list leaves idx at -1. A click farther than the pick tolerance from every
        // point removes nothing.
        if (idx < 0 || best > ImpliedSelect.PickTol(ctx))
        {
            ctx.Msg("QDIM: không có điểm đặc trưng nào ở đó.");
            return CommandResult.Continue;
        }
        _points.RemoveAt(idx);
        PromptEdit();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Tinh lai cac diem dac trung theo giao diem hoac dau mut, TU DONG bo diem trung —
    /// cac hinh noi vao nhau se co diem lap ngay tai cho noi.
    /// </summary>
    private void RecomputePoints(CommandContext ctx)
    {
        _points.Clear();
        if (ctx.Settings.QdimIntersectionPriority)
        {
            // Only straight segments take part. Arcs and circles add nothing in intersection mode.
            foreach (var p in IntersectionPoints(_picked)) AddPoint(p);
            // Hinh khong cat nhau thi khong co giao diem, phai lui ve dau mut — neu
            // khong chuoi se co 0 diem.
            if (_points.Count > 0) return;
            ctx.Msg("QDIM: các hình đã chọn không cắt nhau — lấy theo đầu mút.");
        }
        foreach (var e in _picked)
            foreach (var p in EndPoints(e)) AddPoint(p);
    }

    private void AddPoint(Vec2 p)
    {
        // Duplicates within 1e-6 drawing units are dropped, so joined shapes give one point at
        // each joint.
        if (_points.Any(q => Vec2.Distance(q, p) < SamePointTol)) return;
        _points.Add(p);
    }

    public static IEnumerable<Vec2> EndPoints(Entity e)
    {
        switch (e)
        {
            case CadLine l: yield return l.Start; yield return l.End; break;
            case CadPolyline p:
                foreach (var v in p.Vertices) yield return v;
                break;
            // Cung: chi hai dau mut.
            case CadArc a: yield return a.Start; yield return a.End; break;
            // Vong tron: chi lay tam.
            case CadCircle c: yield return c.Center; break;
        }
    }

    /// <summary>
    /// Giao diem cua moi cap DOAN THANG tren cac hinh da chon, bo diem trung. Cung va
    /// vong tron bo qua.
    /// </summary>
    public static List<Vec2> IntersectionPoints(IReadOnlyList<Entity> entities)
    {
        var segs = new List<(Vec2 A, Vec2 B)>();
        foreach (var e in entities)
            switch (e)
            {
                case CadLine l: segs.Add((l.Start, l.End)); break;
                case CadPolyline p:
                    foreach (var (a, b, _) in p.Segments()) segs.Add((a, b));
                    break;
            }

        var result = new List<Vec2>();
        // Every segment pair is tested, which is quadratic in the segment count. Segments of the
        // same polyline are tested against each other too.
        for (int i = 0; i < segs.Count; i++)
            for (int j = i + 1; j < segs.Count; j++)
                if (SnapEngine.TryIntersect(segs[i].A, segs[i].B, segs[j].A, segs[j].B, out var ip)
                    && !result.Any(p => Vec2.Distance(p, ip) < SamePointTol))
                    result.Add(ip);
        return result;
    }

    // ----- dung chuoi ---------------------------------------------------------

    private CommandResult Build(Vec2 pos, CommandContext ctx)
    {
        List<CadDimension> made = _series is Series.Radius or Series.Diameter
            ? BuildCurves(pos, ctx)
            : BuildLinear(pos, ctx);
        // Returns Continue rather than Cancelled, so the user can switch series or edit points and
        // click again.
        if (made.Count == 0)
        {
            ctx.Msg(_series is Series.Radius or Series.Diameter
                ? "QDIM: trong cụm không có đường tròn hay cung nào."
                : "QDIM: không đủ điểm đặc trưng để dựng chuỗi.");
            return CommandResult.Continue;
        }

        foreach (var d in made)
        {
            DimStyleCommand.ApplyCurrentStyle(d, ctx);
            ColorCommand.ApplyCurrentColor(d, ctx);
            LinetypeCommand.ApplyCurrentLinetype(d, ctx);
            ctx.Document.AddEntity(d);
        }
        // The spatial index is rebuilt once after the whole row is added, not per dimension.
        ctx.Document.InvalidateSpatialIndex();

        // Only a dimension with IsLinear updates LastLinearDimId. If none has it, the previous id
        // is kept.
        var lastLinear = made.LastOrDefault(d => d.IsLinear);
        if (lastLinear != null) ctx.Document.LastLinearDimId = lastLinear.Id;

        // Undo and redo both close over the same made list and the same instances. Redo re-adds
        // those objects, so their Ids stay the same. The whole row is one undo step.
        ctx.Undo.Push(new LambdaUndo("QDIM",
            () => { ctx.Document.RemoveEntities(made); ctx.Document.InvalidateSpatialIndex(); ctx.Redraw(); },
            () => { foreach (var d in made) ctx.Document.AddEntity(d); ctx.Document.InvalidateSpatialIndex(); ctx.Redraw(); }));

        ctx.Msg($"QDIM: {made.Count} kích thước kiểu {SeriesName(_series).ToLowerInvariant()}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Kich thuoc BAN KINH/DUONG KINH cho tung vong tron trong cum — moi vong tron mot
    /// kich thuoc rieng, dat tu tam theo huong toi vi tri nguoi dung chi, bang DUNG logic
    /// cua DIMRADIUS/DIMDIAMETER.
    /// </summary>
    private List<CadDimension> BuildCurves(Vec2 pos, CommandContext ctx)
    {
        var made = new List<CadDimension>();
        foreach (var e in _picked)
        {
            // Shapes that give no center and radius are skipped. An all-line pick yields an empty
            // list.
            if (!DimRadiusCommand.TryGetRadiusCurve(e, out var center, out var radius)) continue;

            var dir = (pos - center).Normalized();
            // A click exactly on the center has no direction, so the fallback is +X.
            if (dir.Length < 1e-9) dir = new Vec2(1, 0);
            // The anchor is placed 1.5 radii from the center toward the click, e.g. radius 200
            // puts it 300 from the center.
            var anchor = center + dir * (radius * 1.5);

            made.Add(_series == Series.Radius
                ? DimRadiusCommand.BuildRadiusDimension(center, radius, anchor, ctx)
                : DimDiameterCommand.BuildDiameterDimension(center, radius, anchor, ctx));
        }
        return made;
    }

    private List<CadDimension> BuildLinear(Vec2 pos, CommandContext ctx)
    {
        var made = new List<CadDimension>();
        // Ordinate needs only one point. The other linear series still need two distinct stations,
        // checked below.
        if (_points.Count < 1) return made;

        var minX = _points.Min(p => p.X); var maxX = _points.Max(p => p.X);
        var minY = _points.Min(p => p.Y); var maxY = _points.Max(p => p.Y);

        // Phuong do (ngang/doc) suy tu viec diem chi lech theo truc X hay truc Y
        // so voi tam vung hinh da chon.
        bool horizontal = Math.Abs(pos.Y - (minY + maxY) / 2) >= Math.Abs(pos.X - (minX + maxX) / 2);
        // Mep ngoai cua vung chon ve phia diem chi: phia tren/phai thi lay max, nguoc lai
        // lay min. Cac hang them dich tiep DefaultOffsetMm ra phia diem chi.
        double refCross = horizontal ? (pos.Y >= (minY + maxY) / 2 ? maxY : minY) : (pos.X >= (minX + maxX) / 2 ? maxX : minX);
        double posCross = horizontal ? pos.Y : pos.X;
        // When the click lies beyond the outer edge, sign is +1 and extra rows stack further out.
        // When it falls back inside the extent, sign is -1 and rows step back toward the shapes.
        int sign = posCross >= refCross ? 1 : -1;
        double step = DefaultOffsetMm;

        Vec2 At(double along, double cross) => horizontal ? new Vec2(along, cross) : new Vec2(cross, along);
        double Along(Vec2 p) => horizontal ? p.X : p.Y;

        // Only the coordinate along the measuring axis matters, so points sharing an X (or a Y)
        // give one station. Distinct compares doubles exactly, so coordinates that differ by
        // rounding noise stay separate.
        var distinct = _points.Select(Along).Distinct().OrderBy(v => v).ToList();

        if (_series == Series.Ordinate)
        {
            // Moi toa do o mot diem rieng, tinh tu diem chuan (mac dinh goc ban ve).
            var datum = _datum ?? Vec2.Zero;
            foreach (var along in distinct)
                made.Add(new CadDimension
                {
                    Start = At(along, refCross), End = At(along, refCross),
                    DimLinePoint = At(along, posCross),
                    IsOrdinate = true, IsOrdinateX = horizontal, OrdinateDatum = datum,
                    LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx), LevelId = ctx.Document.ActiveLevelId
                });
            return made;
        }

        // Fewer than two stations leaves the list empty, and Build reports that there are not
        // enough points.
        if (distinct.Count < 2) return made;

        switch (_series)
        {
            case Series.Staggered:
            {
                // Cap tu ngoai vao trong: dau-cuoi, thu hai-ke cuoi, ...; cap trong cung
                // nam o hang gan nhat, cap ngoai cung o hang xa nhat.
                int half = distinct.Count / 2;
                // Pairs go outside-in, and the outermost pair gets the highest level. With 5
                // stations, half is 2: (0,4) goes on level 1 and (1,3) on level 0. The middle
                // station with an odd count is in no pair.
                for (int i = 0; i < half; i++)
                    made.Add(MakeSegment(distinct[i], distinct[distinct.Count - 1 - i], half - 1 - i));
                break;
            }
            case Series.Baseline:
            {
                // Moi doan tinh tu CHUNG mot diem goc: diem chuan neu da dat, khong thi
                // toa do nho nhat. Doan gan goc nhat o hang gan nhat.
                var datumCoord = _datum == null ? distinct[0] : (horizontal ? _datum.Value.X : _datum.Value.Y);
                // The datum coordinate itself is excluded. Targets are sorted by distance from it,
                // so row 0 holds the shortest span and each longer span goes one row further out.
                var targets = distinct.Where(c => Math.Abs(c - datumCoord) > SamePointTol)
                    .OrderBy(c => Math.Abs(c - datumCoord)).ToList();
                for (int i = 0; i < targets.Count; i++)
                    made.Add(MakeSegment(datumCoord, targets[i], i));
                break;
            }
            default:
            {
                // Chain: noi duoi nhau — tat ca tren mot hang.
                for (int i = 0; i + 1 < distinct.Count; i++)
                    made.Add(MakeSegment(distinct[i], distinct[i + 1], 0));
                break;
            }
        }
        return made;

        CadDimension MakeSegment(double from, double to, int level)
        {
            // Level 0 sits exactly at the clicked cross coordinate. Higher levels move further
            // out, on the side of refCross that the click lies on.
            double cross = posCross + sign * level * step;
            return new CadDimension
            {
                Start = At(from, refCross), End = At(to, refCross),
                DimLinePoint = At((from + to) / 2.0, cross),
                Aligned = false,
                LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx), LevelId = ctx.Document.ActiveLevelId
            };
        }
    }

    /// <summary>
    /// Kich thuoc thang mac dinh cho mot cap diem: duong kich thuoc cach trung diem
    /// <see cref="DefaultOffsetMm"/> theo phap tuyen cua doan.
    /// </summary>
    public static CadDimension CreateLinearDim(Vec2 start, Vec2 end, CommandContext ctx)
    {
        var dim = new CadDimension
        {
            Start = start,
            End = end,
            DimLinePoint = DefaultDimLinePoint(start, end),
            Aligned = false,
            LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx), LevelId = ctx.Document.ActiveLevelId
        };
        DimStyleCommand.ApplyCurrentStyle(dim, ctx);
        return dim;
    }

    public static Vec2 DefaultDimLinePoint(Vec2 start, Vec2 end, double offsetMm = DefaultOffsetMm)
    {
        var axis = (end - start).Normalized();
        // A zero-length pair has no normal, so the dimension line point falls back to start.
        if (axis.Length < 1e-9) return start;
        var mid = (start + end) * 0.5;
        // The perpendicular side depends on the order of start and end, so swapping them places
        // the line on the other side.
        return mid + axis.Perp().Normalized() * offsetMm;
    }

    /// <summary>
    /// Lay MOT doan thang tu hinh bam trung — doi voi <c>CadPolyline</c> thi lay doan gan
    /// diem bam nhat chu khong lay ca hinh. Tra false khi hinh khong phai doan thang hay
    /// polyline du hai dinh.
    /// </summary>
    public static bool TryResolveSegmentAtPick(Entity hit, Vec2 pick, out Vec2 start, out Vec2 end)
    {
        switch (hit)
        {
            case CadLine line:
                start = line.Start;
                end = line.End;
                return true;
            case CadPolyline pl when pl.Vertices.Count >= 2:
            {
                var idx = NearestSegment(pl, pick).Index;
                // Canh dong cua polyline dong (noi diem cuoi voi diem dau).
                if (pl.IsClosed && idx == pl.Vertices.Count - 1)
                {
                    start = pl.Vertices[idx];
                    end = pl.Vertices[0];
                }
                else
                {
                    start = pl.Vertices[idx];
                    end = pl.Vertices[idx + 1];
                }
                return true;
            }
            default:
                start = end = default;
                return false;
        }
    }

    private static (int Index, double Distance) NearestSegment(CadPolyline pl, Vec2 point)
    {
        // If nothing is closer, the first segment is the default.
        int best = 0;
        double bestDist = double.MaxValue;
        // The open edges are Count-1. The closing edge is added only when there are more than two
        // vertices, since with two it would repeat the first edge.
        for (int i = 0; i < pl.Vertices.Count - 1; i++)
        {
            var d = CadLine.PointToSegmentDistance(point, pl.Vertices[i], pl.Vertices[i + 1]);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        // Polyline dong: canh dong (noi diem cuoi voi diem dau).
        if (pl.IsClosed && pl.Vertices.Count > 2)
        {
            int last = pl.Vertices.Count - 1;
            var d = CadLine.PointToSegmentDistance(point, pl.Vertices[last], pl.Vertices[0]);
            if (d < bestDist) { bestDist = d; best = last; }
        }
        return (best, bestDist);
    }
}

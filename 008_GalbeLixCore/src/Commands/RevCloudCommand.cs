/*
 * Runs REVCLOUD as a phase-driven state machine: OnPoint, OnText and OnEnter each switch on
 * _phase, set the next Prompt, and return Continue, Cancelled or Completed. Two picked corners, a
 * picked path, or the path read from an existing entity all end in FinishFromPath or
 * FinishFromObject, which build the polyline through DungMay and the public CreateCloudPolyline.
 * The A and S options only write ctx.Settings (arc length pair, calligraphy flag) and return to
 * the first prompt, so a change made there applies to the cloud drawn later in the same run.
 * Object state is held in _hinhNguon, _pathNguon and _nguonKin between the SelectObject and
 * Reverse phases.
 */
using System.Globalization;
using GalbeLix.Core.Text;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD REVCLOUD: tạo mây sửa đổi (cung lồi). Pick p1, rồi p2:
/// <list type="bullet">
/// <item><description>Nhập điểm thứ hai → mây hai góc = chữ nhật p1..p2.</description></item>
/// <item><description>Nhập <b>P</b> → chấm path ≥3 đỉnh (Enter/C đóng), hoàn tất = các điểm path + đóng khép.</description></item>
/// </list>
/// </summary>
public sealed class RevCloudCommand : CadCommandBase
{
    public override string Name => "REVCLOUD";

    /// <summary>
    /// Pick is the start prompt, RectCorner waits for the second corner, Path collects points,
    /// ArcMin then ArcMax read the length pair, SelectObject then Reverse handle the object option,
    /// and Style reads N or C; the A and S branches end back in Pick through PromptDau.
    /// </summary>
    private enum Phase { Pick, RectCorner, Path, ArcMin, ArcMax, SelectObject, Reverse, Style }

    private Phase _phase;
    /// <summary>
    /// Holds the first corner only while in RectCorner; switching to Path moves it into _path and
    /// clears it.
    /// </summary>
    private Vec2? _rectCorner;
    /// <summary>
    /// Reused across runs: Start clears it, and so does entering Path from Pick.
    /// </summary>
    private readonly List<Vec2> _path = new();
    /// <summary>
    /// Only DatCungLonNhat copies this into settings, and only once an acceptable max is given, so
    /// cancelling between the two prompts leaves settings unchanged.
    /// </summary>
    private double _arcMinDangNhap; // subopts length min while prompting for max.

    // REVCLOUD OBJECT: hình nguồn được chọn — mây dựng trên đường dẫn (path) của nó.
    private Entity? _hinhNguon;
    /// <summary>
    /// Filled from TryPathOf when a pick hits a usable entity and read by FinishFromObject, which
    /// cancels if _pathNguon is still null.
    /// </summary>
    private List<Vec2>? _pathNguon;
    private bool _nguonKin;

    /// <summary>
    /// Resets every per-run field except _arcMinDangNhap and _nguonKin, which are always written
    /// before they are read.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Pick;
        _rectCorner = null;
        _path.Clear();
        _hinhNguon = null;
        _pathNguon = null;
        RubberBandFrom = null;
        ExpectsNumericText = false;
        // Echo the arc-length range in effect (mm) and the current style.
        var (dmin, dmax) = DoDaiCung(ctx.Settings);
        // Because DoDaiCung zeroes both values unless both are positive, a range with only one end
        // set is echoed as automatic for both.
        ctx.Msg($"Cung nhỏ nhất: {So(dmin)}   Cung lớn nhất: {So(dmax)}   Kiểu: {(ctx.Settings.RevCloudCalligraphy ? "nét bút" : "thường")}");
        PromptDau();
    }

    /// <summary>
    /// Returns to Pick with no rubber band and text mode off; shared by Start and by the arc-length
    /// and style branches once they finish.
    /// </summary>
    private void PromptDau()
    {
        _phase = Phase.Pick;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        Prompt = "Chỉ điểm đầu (hai điểm = mây chữ nhật) hoặc [A=độ dài cung/O=chọn hình/S=kiểu/P=đường path] <O>:";
    }

    /// <summary>
    /// Any value of zero or less prints as a fixed word instead of a number; otherwise invariant
    /// culture with at most two decimals, e.g. 7 gives "7", 2.5 gives "2.5", 1.236 gives "1.24".
    /// </summary>
    private static string So(double v) =>
        v <= 0 ? "tự động" : v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The range counts as set only when both ends are positive; e.g. min 15 with max 0 yields (0,
    /// 0), which DungMay turns into null arguments.
    /// </summary>
    private static (double dmin, double dmax) DoDaiCung(Drafting.DraftingSettings s) =>
        (s.RevCloudArcMin > 0 && s.RevCloudArcMax > 0)
            ? (s.RevCloudArcMin, s.RevCloudArcMax)
            : (0.0, 0.0);

    /// <summary>
    /// Points drive Pick, RectCorner, Path and SelectObject; phases that expect a typed answer
    /// reject a point with a message and keep their phase.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Pick:
                // Keeping the first corner lets either a second point (rectangle) or P (path
                // seeded with this corner) follow.
                _rectCorner = point;
                RubberBandFrom = point;
                _phase = Phase.RectCorner;
                Prompt = "Chỉ góc đối diện (mây chữ nhật) hoặc [P=đường path]:";
                return CommandResult.Continue;
            case Phase.RectCorner:
                // Pick always sets the corner before entering RectCorner, so this cancels only if
                // that state was lost.
                if (!_rectCorner.HasValue) return CommandResult.Cancelled;
                return FinishRect(ctx, _rectCorner.Value, point);
            case Phase.Path:
                // Points are appended with no duplicate check; the path is finished only by C or
                // Enter once it has at least three points.
                _path.Add(point);
                RubberBandFrom = point;
                Prompt = "Chỉ điểm tiếp (Enter/C đóng path):";
                return CommandResult.Continue;
            case Phase.SelectObject:
            {
                // REVCLOUD O: xem hình trúng như CHANGE — ngưỡng quét theo zoom.
                double tol = ctx.Camera.Scale * 8.0;
                var target = PickSource(ctx, point, tol);
                if (target == null)
                {
                    ctx.Msg("REVCLOUD: chưa trúng hình nào — chọn polyline, đường tròn, ellipse hoặc cung.");
                    return CommandResult.Continue;
                }
                // Count < 2 catches unsupported types and degenerate samples alike; the phase
                // stays SelectObject so the user can pick again.
                if (!TryPathOf(target, out var pathObj, out var kinObj) || pathObj.Count < 2)
                {
                    ctx.Msg("REVCLOUD: hình này không dựng được mây (cần polyline/đường tròn/ellipse/cung/nét).");
                    return CommandResult.Continue;
                }
                _hinhNguon = target;
                _pathNguon = pathObj;
                _nguonKin = kinObj;
                _phase = Phase.Reverse;
                Prompt = "Đảo chiều cung? [Y/N] <N>:";
                return CommandResult.Continue;
            }
            case Phase.ArcMin:
            case Phase.ArcMax:
                ctx.Msg("REVCLOUD: bước này cần một số (mm), không phải một điểm.");
                return CommandResult.Continue;
            case Phase.Reverse:
                ctx.Msg("REVCLOUD: bước này cần Y / N, không phải một điểm.");
                return CommandResult.Continue;
            case Phase.Style:
                ctx.Msg("REVCLOUD: bước này cần N / C, không phải một điểm.");
                return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// Empty or whitespace text is routed to OnEnter, and letters are compared upper-cased, so "p"
    /// and "Path" both match. Unrecognised text in Pick, RectCorner or Path is ignored without a
    /// message.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        var u = t.ToUpperInvariant();
        switch (_phase)
        {
            case Phase.Pick:
                if (u == "A" || u == "ARC")
                {
                    _phase = Phase.ArcMin;
                    // Stays true through ArcMax and is reset only by PromptDau.
                    ExpectsNumericText = true;
                    Prompt = "Độ dài cung nhỏ nhất <" + So(ctx.Settings.RevCloudArcMin) + ">:";
                    return CommandResult.Continue;
                }
                if (u == "O" || u == "OBJECT")
                {
                    return BatDauChonHinh();
                }
                if (u == "S" || u == "STYLE")
                {
                    _phase = Phase.Style;
                    Prompt = "Kiểu cung [N=thường/C=nét bút] <"
                             + (ctx.Settings.RevCloudCalligraphy ? "C" : "N") + ">:";
                    return CommandResult.Continue;
                }
                if (u == "P" || u == "PATH")
                {
                    _phase = Phase.Path;
                    _path.Clear();
                    Prompt = "Chỉ điểm path (Enter/C đóng, ≥3 điểm):";
                    ctx.Msg("REVCLOUD path mode.");
                    return CommandResult.Continue;
                }
                break;
            case Phase.RectCorner:
                if (u == "P" || u == "PATH")
                {
                    // Switch to path mode, seeding with the first corner we already picked.
                    var c = _rectCorner;
                    // If no corner is stored, path mode starts with an empty list instead.
                    if (c.HasValue)
                    {
                        _path.Clear();
                        _path.Add(c.Value);
                        _rectCorner = null;
                        RubberBandFrom = c.Value;
                    }
                    _phase = Phase.Path;
                    Prompt = "Chỉ điểm tiếp (Enter/C đóng path):";
                    ctx.Msg("REVCLOUD path mode.");
                    return CommandResult.Continue;
                }
                break;
            case Phase.ArcMin:
            {
                // Zero, negatives and unparsable text keep the phase at ArcMin with a message.
                if (!NumberInput.TryParse(t, out double arcMin) || arcMin <= 0)
                {
                    ctx.Msg("REVCLOUD: độ dài cung nhỏ nhất phải là số dương (mm).");
                    return CommandResult.Continue;
                }
                _arcMinDangNhap = arcMin;
                _phase = Phase.ArcMax;
                // The default shown is never below the min just typed, e.g. stored max 15 and new
                // min 20 gives a default of 20.
                Prompt = "Độ dài cung lớn nhất <"
                         + So(Math.Max(ctx.Settings.RevCloudArcMax, arcMin)) + ">:";
                return CommandResult.Continue;
            }
            case Phase.ArcMax:
            {
                if (!NumberInput.TryParse(t, out double arcMax) || arcMax <= 0)
                {
                    ctx.Msg("REVCLOUD: độ dài cung lớn nhất phải là số dương (mm).");
                    return CommandResult.Continue;
                }
                return DatCungLonNhat(ctx, arcMax);
            }
            case Phase.Reverse:
                // A typed answer other than Y or N keeps asking.
                if (u == "Y" || u == "YES")
                    return FinishFromObject(ctx, daoChieu: true);
                if (u == "N" || u == "NO")
                    return FinishFromObject(ctx, daoChieu: false);
                ctx.Msg("REVCLOUD: trả lời Y (đảo chiều) hoặc N.");
                return CommandResult.Continue;
            case Phase.Style:
                if (u == "N" || u == "NORMAL")
                {
                    // The style is written to settings straight away, before any cloud exists, and
                    // stays after the command ends.
                    ctx.Settings.RevCloudCalligraphy = false;
                    ctx.Msg("REVCLOUD: kiểu cung = thường.");
                    PromptDau();
                    return CommandResult.Continue;
                }
                if (u == "C" || u == "CALLIGRAPHY")
                {
                    ctx.Settings.RevCloudCalligraphy = true;
                    ctx.Msg("REVCLOUD: kiểu cung = nét bút (Calligraphy).");
                    PromptDau();
                    return CommandResult.Continue;
                }
                ctx.Msg("REVCLOUD: chỉ nhận N (thường) hoặc C (nét bút).");
                return CommandResult.Continue;
            case Phase.Path:
                // Unlike Enter, C with fewer than three points keeps collecting instead of
                // cancelling.
                if (u == "C" || u == "CLOSE")
                {
                    if (_path.Count < 3)
                    {
                        ctx.Msg("REVCLOUD: path đóng cần ≥3 điểm.");
                        return CommandResult.Continue;
                    }
                    return FinishFromPath(ctx, _path, closed: true);
                }
                break;
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// Enter takes the default answer of the current phase; in Pick it chooses the object option,
    /// matching the &lt;O&gt; default in the prompt.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Pick:
                // Enter khi chưa chấm góc = O (chọn hình).
                return BatDauChonHinh();
            case Phase.Path:
                // With fewer than three points Enter cancels the whole command and adds nothing.
                if (_path.Count >= 3) return FinishFromPath(ctx, _path, closed: true);
                ctx.Msg("REVCLOUD: path cần ít nhất 3 điểm.");
                return CommandResult.Cancelled;
            case Phase.ArcMin:
            {
                // Accept current settings as the answer.
                double dmin = ctx.Settings.RevCloudArcMin;
                // A stored min of zero or less offers no default to accept, so a number must be
                // typed.
                if (dmin <= 0)
                {
                    ctx.Msg("REVCLOUD: chưa có độ dài cung nhỏ nhất — nhập một số dương (mm).");
                    return CommandResult.Continue;
                }
                _arcMinDangNhap = dmin;
                _phase = Phase.ArcMax;
                Prompt = "Độ dài cung lớn nhất <" + So(Math.Max(ctx.Settings.RevCloudArcMax, dmin)) + ">:";
                return CommandResult.Continue;
            }
            case Phase.ArcMax:
                // This default is never below _arcMinDangNhap, so the check in DatCungLonNhat
                // always passes here.
                return DatCungLonNhat(ctx, Math.Max(ctx.Settings.RevCloudArcMax, _arcMinDangNhap));
            case Phase.Reverse:
                return FinishFromObject(ctx, daoChieu: false);
            case Phase.Style:
                // Keep the current style; back to the main prompt.
                PromptDau();
                return CommandResult.Continue;
            case Phase.SelectObject:
                // Chưa trúng hình mà Enter — thoát.
                ctx.Msg("REVCLOUD: chưa chọn hình nào.");
                return CommandResult.Cancelled;
            // Only RectCorner reaches this case: Enter before the opposite corner cancels.
            default:
                ctx.Msg("REVCLOUD: cần góc đối diện của mây chữ nhật, hoặc P để chấm path.");
                return CommandResult.Cancelled;
        }
    }

    /// <summary>Mời chọn hình nguồn (REVCLOUD O, hoặc Enter là điểm đầu).</summary>
    private CommandResult BatDauChonHinh()
    {
        _phase = Phase.SelectObject;
        RubberBandFrom = null;
        ExpectsNumericText = false;
        Prompt = "Chọn hình cần biến thành mây:";
        return CommandResult.Continue;
    }

    /// <summary>Chốt cặp (cung nhỏ nhất, cung lớn nhất) mm.</summary>
    private CommandResult DatCungLonNhat(CommandContext ctx, double max)
    {
        // The 1e-9 slack absorbs rounding, so a max equal to the min is accepted; e.g. min 20 with
        // max 15 is rejected and the phase stays ArcMax.
        if (max < _arcMinDangNhap - 1e-9)
        {
            ctx.Msg($"REVCLOUD: độ dài cung lớn nhất ({So(max)}) không được nhỏ hơn nhỏ nhất ({So(_arcMinDangNhap)}).");
            return CommandResult.Continue;
        }
        // Both ends are stored together, so settings never hold a new min paired with an unchecked
        // max.
        ctx.Settings.RevCloudArcMin = _arcMinDangNhap;
        ctx.Settings.RevCloudArcMax = max;
        ctx.Msg($"REVCLOUD: độ dài cung {So(_arcMinDangNhap)} – {So(max)} mm.");
        PromptDau();
        return CommandResult.Continue;
    }

    // --- shared cloud build ------------------------------------------------

    public static CadPolyline CreateCloudPolyline(
        IReadOnlyList<Vec2> path, bool closed, Guid layerId, Guid levelId,
        double? arcLength = null, double? arcLengthMax = null, bool calligraphy = false,
        bool daoChieu = false)
    {
        // Open or short paths are copied before generating the cloud.
        IReadOnlyList<Vec2> src = closed && path.Count >= 3
            ? path
            : path.ToList();
        // Null arcLength and arcLengthMax pass straight through to
        // RevCloudGeometry.BuildCloudVertices; DungMay sends null when the stored range is unset.
        var verts = RevCloudGeometry.BuildCloudVertices(
            src, closed, arcLength, arcLengthMax: arcLengthMax,
            calligraphy: calligraphy, daoChieu: daoChieu);
        // If the requested settings give fewer than three vertices, it retries with an arc length
        // of 10.0 and without max, calligraphy or reversal.
        if (verts.Count < 3)
        {
            verts = RevCloudGeometry.BuildCloudVertices(
                src, closed, 10.0);
        }
        // IsClosed needs both the requested closed flag and at least three resulting vertices.
        return new CadPolyline
        {
            Vertices = verts,
            IsClosed = closed && verts.Count >= 3,
            LayerId = layerId,
            LevelId = levelId
        };
    }

    // --- finishers -----------------------------------------------------------

    private CommandResult FinishRect(CommandContext ctx, Vec2 a, Vec2 b)
    {
        // RevCloudGeometry.RectPath turns the two corners into the path, which is always finished
        // as closed.
        var path = RevCloudGeometry.RectPath(a, b);
        return FinishFromPath(ctx, path, closed: true);
    }

    /// <summary>
    /// Dựng mây từ một đường dẫn — dùng chung cho REVCLOUD (vẽ = đường dẫn)
    /// và REVCLOUD OBJECT (đường dẫn = đường dẫn của hình nguồn).
    /// </summary>
    private CadPolyline DungMay(CommandContext ctx, IReadOnlyList<Vec2> path,
        bool closed, bool daoChieu = false)
    {
        // The layer and level come from the document's current layer and active level, then the
        // polyline is passed through ColorCommand.ApplyCurrentColor and
        // LinetypeCommand.ApplyCurrentLinetype; FinishFromObject later replaces the layer.
        var (dmin, dmax) = DoDaiCung(ctx.Settings);
        var poly = CreateCloudPolyline(
            path, closed,
            ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId,
            arcLength: dmin > 0 ? dmin : null,
            arcLengthMax: dmax > 0 ? dmax : null,
            calligraphy: ctx.Settings.RevCloudCalligraphy,
            daoChieu: daoChieu);
        ColorCommand.ApplyCurrentColor(poly, ctx);
        LinetypeCommand.ApplyCurrentLinetype(poly, ctx);
        return poly;
    }

    private CommandResult FinishFromPath(CommandContext ctx, IReadOnlyList<Vec2> path, bool closed)
    {
        // Any path needs two points and a closed one three; failing either cancels and adds
        // nothing.
        if (path.Count < 2)
        {
            ctx.Msg("REVCLOUD: path quá ngắn.");
            return CommandResult.Cancelled;
        }
        if (closed && path.Count < 3)
        {
            ctx.Msg("REVCLOUD: path đóng cần ≥3 điểm.");
            return CommandResult.Cancelled;
        }
        var poly = DungMay(ctx, path, closed);
        // The cloud is added as one undoable step labelled REVCLOUD.
        ctx.AddWithUndo(poly, "REVCLOUD");
        ctx.Msg($"REVCLOUD — {poly.Vertices.Count} đỉnh, closed={poly.IsClosed}.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// REVCLOUD O tại thao tác Reverse: dựng mây trên đường dẫn hình nguồn
    /// (đảo được thứ tự) rồi XÓA hình nguồn — nhìn như AutoCAD đổi "hình
    /// thường" thành "mây sửa đổi". Gộp add + remove vào 1 cụm hoàn tác.
    /// </summary>
    private CommandResult FinishFromObject(CommandContext ctx, bool daoChieu)
    {
        // Either field still null means no source was picked, so nothing is built.
        if (_hinhNguon is not { } hinh || _pathNguon is not { } pathNguon)
            return CommandResult.Cancelled;
        var poly = DungMay(ctx, pathNguon, _nguonKin, daoChieu);
        poly.LayerId = hinh.LayerId; // mây nằm trên lớp của hình gốc (chuẩn AutoCAD)
        // Begin and End bracket the add and remove so one undo brings back the source and takes
        // away the cloud; the finally closes the group even if a call throws.
        ctx.Undo.BeginGroup();
        try
        {
            ctx.AddWithUndo(poly, "REVCLOUD");
            ctx.RemoveWithUndo(new List<Entity> { hinh }, "REVCLOUD");
        }
        finally { ctx.Undo.EndGroup("REVCLOUD"); }
        ctx.Msg($"REVCLOUD — {poly.Vertices.Count} đỉnh, thay hình nguồn{(daoChieu ? ", đảo chiều" : "")}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // --- chọn hình nguồn ----------------------------------------------------

    /// <summary>
    /// Hình trên cùng (top-most) trúng điểm, trên lớp đang hiện và không khóa.
    /// </summary>
    private static Entity? PickSource(CommandContext ctx, Vec2 point, double tol)
        => ctx.Document.ActiveEntities.Where(e =>
                e is CadPolyline or CadCircle or CadEllipse or CadArc or CadLine or CadSpline)
            .Where(e =>
            {
                var lo = ctx.Document.Layers.FirstOrDefault(l => l.Id == e.LayerId);
                return lo == null || (lo.IsVisible && !lo.IsLocked);
            })
            .LastOrDefault(e => e.HitTest(point, tol));

    /// <summary>
    /// Lấy đường dẫn của hình nguồn cho mây: đỉnh polyline, đường tròn
    /// 64 điểm đều, điểm đều trên ellipse/cung, đầu-cuối đường thẳng, điểm
    /// lấy mẫu nét. Trả <paramref name="closed"/> = hình kín.
    /// </summary>
    private static bool TryPathOf(Entity e, out List<Vec2> path, out bool closed)
    {
        switch (e)
        {
            case CadPolyline p when p.Vertices.Count >= 2:
                // Polylines with arcs are flattened so the cloud follows the bulges rather than
                // the chords between vertices.
                path = p.HasArcs ? p.Flatten().ToList() : p.Vertices.ToList();
                // The cloud is closed only when the polyline's IsClosed flag is set, so an open
                // polyline gives an open cloud.
                closed = p.IsClosed;
                return true;
            case CadCircle c when c.Radius > 1e-9:
            {
                path = new List<Vec2>();
                // 64 evenly spaced points 5.625° apart, starting at angle 0 (Center + (Radius,
                // 0)); the first point is not repeated at the end, and closure comes from the
                // closed flag.
                for (int i = 0; i < 64; i++)
                {
                    double a = i * 2 * Math.PI / 64.0;
                    path.Add(new Vec2(c.Center.X + c.Radius * Math.Cos(a),
                                      c.Center.Y + c.Radius * Math.Sin(a)));
                }
                closed = true;
                return true;
            }
            case CadEllipse el:
                // An ellipse gives 64 samples and is closed only when IsFull; a partial ellipse
                // gives an open cloud.
                path = el.SamplePoints(64).ToList();
                closed = el.IsFull;
                return true;
            case CadArc ar:
                // An arc gives 32 samples and always an open cloud.
                path = ar.SamplePoints(32).ToList();
                closed = false;
                return true;
            case CadLine l:
                path = new List<Vec2> { l.Start, l.End };
                closed = false;
                return true;
            case CadSpline s when s.ControlPoints.Count >= 2:
                // A spline needs at least two control points, gives 16 samples and keeps its own
                // IsClosed.
                path = s.SamplePoints(16).ToList();
                closed = s.IsClosed;
                return true;
        }
        // Also reached by a polyline with fewer than two vertices or a circle with radius ≤ 1e-9,
        // because their guarded cases do not match.
        path = new List<Vec2>();
        closed = false;
        return false;
    }
}

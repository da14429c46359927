/*
 * Runs HATCH as a state machine: points, typed options and Enter move it between steps held in
 * _step, and a dialog session's mode in _che, when set, is handled first. Every boundary found
 * goes through Add. Add records it in the session while collecting, queues it in _cho while
 * queueing, or otherwise builds a CadHatch from settings and per-command overrides and adds it
 * under undo. Queued or collected boundaries become real hatches at Enter or Apply, where
 * NhomBienDeTo keeps them separate or merges them into one loop with holes. _made and _bienGiuLai
 * each gain one item per Add, so U can drop the latest area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HatchCommand : CadCommandBase
{
    /// <summary>
    /// The gradient members must stay contiguous from GradientName to GradientSacDo. OnText sends
    /// every step in that ordinal range to OnGradientText, so a new member placed inside the range
    /// would have its input read as a gradient answer.
    /// </summary>
    private enum Step { Pick, SelectObjects, Freehand, Rect, Pattern, AfterPattern, Scale, Angle, Island, GocMau, Mau, Lop, TrongSuot
        // Cài đặt chuyển sắc: tên → một màu/hai màu → (sắc độ nếu một màu) → góc → canh giữa.
        , GradientName, GradientAngle, GradientCenter, GradientMau1, GradientMau2, GradientSacDo }

    // Cài đặt chuyển sắc của riêng lệnh này; chỉ ghi ngược vào biến GF* khi hỏi xong.
    private sealed class ChuyenSac
    {
        /// <summary>
        /// The fallbacks here (GR_LINEAR, colours 5 and 2, tint 1, centred) are the same values
        /// that TuBienHeThong and NewHatch use when a variable is unset or no gradient is active.
        /// </summary>
        public string Ten = "GR_LINEAR"; public double GocDo; public bool CanhGiua = true;
        public bool MotMau; public int Mau1 = 5; public int Mau2 = 2; public double SacDo = 1;

        /// <summary>
        /// Reads the GF* variables through their commands' resolvers. GFSHIFT 0 means centred and
        /// GFCLRSTATE 1 means one colour. Colour counts below 1 fall back to 5 and 2, and luminance
        /// is clamped to 0–1. Example: GFCLR1 = 0 and GFCLRLUM = 1.4 give Mau1 = 5 and SacDo = 1.
        /// </summary>
        public static ChuyenSac TuBienHeThong(DraftingSettings st)
        {
            var m1 = Gfclr1Command.ResolveCount(st);
            var m2 = Gfclr2Command.ResolveCount(st);
            return new ChuyenSac
            {
                Ten = GradientNames.FromIndex(GfnameCommand.ResolveCount(st)),
                GocDo = GfangCommand.ResolveValue(st),
                CanhGiua = GfshiftCommand.ResolveCount(st) == 0,
                MotMau = GfclrstateCommand.ResolveCount(st) == 1,
                Mau1 = m1 >= 1 ? m1 : 5,
                Mau2 = m2 >= 1 ? m2 : 2,
                SacDo = Math.Clamp(GfclrlumCommand.ResolveValue(st), 0, 1),
            };
        }

        /// <summary>
        /// Inverse of TuBienHeThong: CanhGiua true writes GfshiftCount 0, MotMau true writes
        /// GfclrstateCount 1, and the name is stored as its GradientNames index. Reading and then
        /// writing back reproduces the variables, except where a fallback or clamp replaced the
        /// value.
        /// </summary>
        public void GhiNguocBienHeThong(DraftingSettings st)
        {
            st.GfnameCount = GradientNames.IndexOf(Ten);
            st.GfangValue = GocDo;
            st.GfshiftCount = CanhGiua ? 0 : 1;
            st.GfclrstateCount = MotMau ? 1 : 0;
            st.Gfclr1Count = Mau1;
            st.Gfclr2Count = Mau2;
            st.GfclrlumValue = SacDo;
        }

        /// <summary>
        /// The one-colour form shows Mau1 with its tint and leaves out Mau2. The two-colour form
        /// shows the start and end colours.
        /// </summary>
        public string MoTa() => MotMau
            ? $"{Ten}, góc {GfangCommand.FormatNumber(GocDo)}°, {(CanhGiua ? "canh giữa" : "lệch")}, một màu {Mau1} sắc độ {GfclrlumCommand.FormatNumber(SacDo)}"
            : $"{Ten}, góc {GfangCommand.FormatNumber(GocDo)}°, {(CanhGiua ? "canh giữa" : "lệch")}, màu {Mau1} → {Mau2}";
    }

    public override string Name => "HATCH";
    /// <summary>
    /// Freehand vertices in click order. Each prompt reset clears them, so switching mode abandons
    /// a half-drawn boundary.
    /// </summary>
    private readonly List<Vec2> _pts = new();
    /// <summary>
    /// Hatches produced by Add during this run. While collecting or queueing these are preview
    /// objects only, not in the document. U pops the last one.
    /// </summary>
    private readonly List<CadHatch> _made = new();
    /// <summary>
    /// Boundaries queued while DangCho is true. ChotCacBienCho turns them into real hatches and
    /// then empties the list.
    /// </summary>
    private readonly List<HatchBoundaryEntry> _cho = new();
    /// <summary>
    /// Open lines, arcs and open polylines picked at the select step. At Enter, ToCacNetHoDaChon
    /// joins them into closed loops.
    /// </summary>
    private readonly List<Entity> _netChonHo = new();
    /// <summary>
    /// Parallel to _made, one slot per Add. A slot holds the retained boundary entity, or null when
    /// none was kept. U reads it to decide whether a second document undo is needed.
    /// </summary>
    private readonly List<Entity?> _bienGiuLai = new();
    /// <summary>
    /// Ids picked in CollectBoundarySet mode, kept without duplicates. At Enter they become the
    /// session's boundary set.
    /// </summary>
    private readonly List<Guid> _vatChonTap = new();
    /// <summary>
    /// True only while ChotCacBienCho runs. It turns DangCho off so that each Add creates a real
    /// hatch instead of queueing the boundary again.
    /// </summary>
    private bool _dangChot;
    private Step _step = Step.Pick;
    private string _pattern = "SOLID";
    /// <summary>
    /// First rectangle corner. It stays null until the first click of the rectangle step.
    /// </summary>
    private Vec2? _rectCorner;
    /// <summary>
    /// The gradient actually applied by NewHatch. Null means a normal pattern. SetPattern clears
    /// it, and the last gradient step sets it.
    /// </summary>
    private ChuyenSac? _chuyenSac;
    /// <summary>
    /// Draft edited across the gradient prompts. It is copied into _chuyenSac and cleared only when
    /// the centre question is answered, so leaving the prompts early keeps the previous gradient.
    /// </summary>
    private ChuyenSac? _chuyenSacDangHoi;
    /// <summary>
    /// Pattern origin chosen with O. When set, it overrides ResolvePatternOrigin for every later
    /// hatch in this run.
    /// </summary>
    private Vec2? _gocMauRieng;
    private int? _mauRieng;                  // HCOLOR thoáng — ACI riêng lệnh này
    private Guid? _lopRieng;                 // LAYER thoáng
    private int? _trongSuotRieng;            // HTRANSPARENCY thoáng
    /// <summary>
    /// This field and _trongSuotRieng are exclusive: the transparency step sets one and clears the
    /// other. Add applies the kind first, then the percentage.
    /// </summary>
    private TransparencyMode? _kieuTrongSuotRieng;
    /// <summary>
    /// Set when a non-SOLID pattern was chosen after typing P. It forces the Scale prompt, then the
    /// Angle prompt, before AfterPattern. The Angle step clears it.
    /// </summary>
    private bool _batBuocSauPattern;
    /// <summary>
    /// Records whether the pattern step was opened with P rather than T. Only the P route arms the
    /// forced scale/angle sequence.
    /// </summary>
    private bool _batDauTuChuP;
    /// <summary>
    /// Dialog session. It is null when the command runs from the command line alone.
    /// </summary>
    private HatchDialogSession? _phien;
    /// <summary>
    /// Dialog mode. Null means plain command-line use, which DangCho treats like Direct.
    /// </summary>
    private HatchSessionMode? _che;

    /// <summary>
    /// In the two collecting modes, Add appends to _phien.Boundaries and nothing enters the
    /// document.
    /// </summary>
    private bool DangGom => _che is HatchSessionMode.CollectObjects or HatchSessionMode.CollectBoundarySet;
    /// <summary>
    /// True for plain use and Direct mode. Command-line picks therefore queue in _cho until Enter.
    /// _dangChot makes it false during the commit.
    /// </summary>
    private bool DangCho => !_dangChot && (_che is null or HatchSessionMode.Direct);

    /// <summary>
    /// Re-enters the command for one dialog step. It clears _made and _bienGiuLai but leaves _cho
    /// and the per-command overrides untouched. Apply commits at once. Every other mode only sets
    /// the step and prompt and returns Continue. Accepted starts false on each call, and only
    /// ApDungBienDaGom sets it true.
    /// </summary>
    public CommandResult UseForDialog(HatchDialogSession phien, HatchSessionMode che, CommandContext ctx)
    {
        _phien = phien;
        _che = che;
        _made.Clear();
        _bienGiuLai.Clear();
        _gocMauRieng = phien.TransientOriginPoint;
        // A blank session pattern name keeps the current _pattern. Any other name is normalised
        // through TenMauTo.
        if (!string.IsNullOrWhiteSpace(phien.PatternName))
            _pattern = TenMauTo(phien.PatternName!);
        // Phiên hộp thoại chọn chuyển sắc thì lấy cài đặt chuyển sắc từ biến hệ thống.
        _chuyenSac = phien.Gradient ? ChuyenSac.TuBienHeThong(ctx.Settings) : null;
        phien.Accepted = false;
        switch (che)
        {
            case HatchSessionMode.CollectObjects:
                PromptSelectObjects();
                break;
            case HatchSessionMode.CollectBoundarySet:
                // Clears earlier picks so each boundary-set collection starts empty, and Enter
                // with no picks keeps the session's previous set.
                _step = Step.Pick; _pts.Clear(); RubberBandFrom = null; ExpectsNumericText = false;
                _vatChonTap.Clear();
                Prompt = "Chọn đối tượng làm tập biên (Enter để xong):";
                break;
            case HatchSessionMode.Remove:
                _step = Step.Pick;
                Prompt = "Chỉ vào biên cần bỏ (Enter để xong):";
                break;
            case HatchSessionMode.View:
                _step = Step.Pick;
                Prompt = "Enter để quay lại hộp thoại:";
                break;
            case HatchSessionMode.Preview:
                _step = Step.Pick;
                Prompt = "Enter hoặc bấm để nhận vùng tô, Esc để quay lại hộp thoại:";
                break;
            case HatchSessionMode.PickOrigin:
                // The point picked at the GocMau step is handed back to the session in OnPoint,
                // not stored in _gocMauRieng.
                _step = Step.GocMau; RubberBandFrom = null;
                Prompt = "Chỉ gốc neo lưới nét mẫu tô:";
                break;
            case HatchSessionMode.PickSource:
                _step = Step.Pick;
                Prompt = "Chọn vùng tô nguồn:";
                break;
            case HatchSessionMode.Apply:
                // Commits the collected boundaries right away, without waiting for a point or
                // Enter.
                return ApDungBienDaGom(ctx);
            default:
                // Direct and any other mode without a case here get the normal pick-inside prompt.
                PromptPick();
                break;
        }

        return CommandResult.Continue;
    }

    /// <summary>
    /// Setting _che to Apply makes both DangGom and DangCho false, so each Add in the loop creates
    /// a real hatch instead of recording the boundary again. All the hatches share one undo group,
    /// which the finally block closes even if Add throws. With no boundaries nothing is created and
    /// Accepted stays false, yet the command is still released and Completed.
    /// </summary>
    private CommandResult ApDungBienDaGom(CommandContext ctx)
    {
        _che = HatchSessionMode.Apply;
        var phien = _phien!;
        if (phien.Boundaries.Count > 0)
        {
            ctx.Undo.BeginGroup();
            try
            {
                // HPSEPARATE=1 tô mỗi biên thành một vùng riêng; HPSEPARATE=0 gộp các biên
                // thành một vùng có lỗ. Mỗi vùng mang tập biên riêng để liên kết biên.
                foreach (var (entry, boDau) in NhomBienDeTo(ctx))
                {
                    // An empty SourceIds becomes null, so Add skips boundary association for that
                    // loop. boDau lists the selected edges that island detection must ignore.
                    Add(ctx, entry.Loop, entry.LayerId, entry.SourceIds.Count > 0 ? entry.SourceIds : null,
                        entry.Seed, boDau);
                }
            }
            finally
            {
                ctx.Undo.EndGroup("HATCH");
            }

            phien.Accepted = true;
            ctx.Msg($"HATCH: {_made.Count} vùng.");
        }

        ctx.Commands?.ReleaseActive();
        return CommandResult.Completed;
    }

    /// <summary>
    /// User pattern names and built-in names are normalised by different helpers.
    /// </summary>
    private static string TenMauTo(string raw)
    {
        return HatchPatternGeometry.IsUserPattern(raw)
            ? HatchPatternGeometry.NormalizeUserName(raw)
            : HatchPatterns.Normalize(raw);
    }

    private static bool CungVong(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        // Cùng vòng là cùng số đỉnh và cùng vị trí theo thứ tự; không so
        // diện tích vì hai vòng khác hình vẫn có thể trùng diện tích.
        if (a.Count != b.Count) return false;
        // Each vertex must match within 1e-6 at the same index. [(0,0),(1,0),(1,1)] and
        // [(1,0),(1,1),(0,0)] therefore count as different loops, though they trace the same
        // triangle.
        for (var i = 0; i < a.Count; i++)
            if (Vec2.Distance(a[i], b[i]) >= 1e-6) return false;
        return true;
    }

    /// <summary>
    /// Among the collected loops that contain the point, returns the one with the smallest absolute
    /// area, meaning the innermost of nested loops. Example: a point inside a 2×2 square within a
    /// 10×10 frame returns the square (area 4 beats 100). Returns null when no loop contains the
    /// point.
    /// </summary>
    private HatchBoundaryEntry? BienChuaDiem(Vec2 point)
        => _phien!.Boundaries
            .Where(m => PointInPolygon(point, m.Loop))
            .OrderBy(m => Math.Abs(HatchIslands.SignedArea(m.Loop)))
            .FirstOrDefault();

    /// <summary>
    /// Builds display-only closed polylines for the collected loops, on the current layer and level
    /// rather than each entry's LayerId. They are returned for drawing and not added to the
    /// document here.
    /// </summary>
    private IReadOnlyList<Entity> VeCacBienDaGom(CommandContext ctx)
        => _phien!.Boundaries.Select(m => (Entity)new CadPolyline
        {
            IsClosed = true,
            Vertices = m.Loop.ToList(),
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId
        }).ToList();

    /// <summary>
    /// The order of checks matters. Remove and View show outlines, and Preview shows the hatches
    /// Apply would build. Otherwise HPQUICKPREVIEW gates a live preview of the queued boundaries
    /// plus the area under the cursor.
    /// </summary>
    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        if (_che is HatchSessionMode.Remove or HatchSessionMode.View)
            return VeCacBienDaGom(ctx);

        // Uses the same NhomBienDeTo grouping as ApDungBienDaGom, so the preview matches what
        // Apply will create under the current HPSEPARATE and island settings.
        if (_che == HatchSessionMode.Preview)
            return NhomBienDeTo(ctx).Select(g => (Entity)NewHatch(ctx, g.Entry.Loop, g.BoDaoBienDong)).ToList();

        if (HpquickpreviewCommand.ResolveEnabled(ctx.Settings) == 0)
            return Array.Empty<Entity>();

        var reused = DangCho && _cho.Count > 0
            ? NhomBienDeTo(ctx, _cho).Select(g => (Entity)NewHatch(ctx, g.Entry.Loop, g.BoDaoBienDong)).ToList()
            : new List<Entity>();

        // Only the two pick-inside steps add a hover area. Other steps preview just the queued
        // boundaries.
        if (_step is not (Step.Pick or Step.AfterPattern)) return reused;
        // Tries a closed polyline under the cursor edge first. It then tries the smallest
        // enclosing one, unless that one is cut by another line.
        var boundaryEdge = PickBoundaryOnEdge(ctx, cursor) ?? PickEnclosingKhongBiChia(ctx, cursor);
        if (boundaryEdge is { Vertices.Count: >= 3 })
        {
            reused.Add(NewHatch(ctx, boundaryEdge.HasArcs ? boundaryEdge.Flatten() : boundaryEdge.Vertices));
            return reused;
        }

        // Falls back to gap-tolerant detection around the cursor, the same fallback OnPoint uses.
        if (TryGapTolerantBoundary(ctx, cursor, out var loop))
            reused.Add(NewHatch(ctx, loop));
        return reused;
    }

    /// <summary>
    /// Discards queued and recorded boundaries without creating hatches. Hatches already added to
    /// the document are not undone here.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        _cho.Clear();
        _made.Clear();
        _bienGiuLai.Clear();
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Resets picks, queues, pattern, gradient and all per-command overrides, so nothing carries
    /// over from an earlier run. _phien, _che and _vatChonTap are left as they are.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _pts.Clear();
        _made.Clear();
        _bienGiuLai.Clear();
        _cho.Clear();
        _dangChot = false;
        _netChonHo.Clear();
        _step = Step.Pick;
        _rectCorner = null;
        _pattern = "SOLID";
        _chuyenSac = null;
        _chuyenSacDangHoi = null;
        _gocMauRieng = null;
        _mauRieng = null;
        _lopRieng = null;
        _trongSuotRieng = null;
        _kieuTrongSuotRieng = null;
        _batBuocSauPattern = false;
        _batDauTuChuP = false;

        // HPPICKMODE 1 starts in object selection. Any other value starts with pick-inside.
        if (HppickmodeCommand.ResolveCount(ctx.Settings) == 1)
            PromptSelectObjects();
        else
            PromptPick();
        ctx.Msg("HATCH — pattern " + _pattern);
    }

    /// <summary>
    /// Also clears _pts and the rectangle corner. Returning to this prompt abandons any partial
    /// freehand or rectangle input.
    /// </summary>
    private void PromptPick()
    {
        _step = Step.Pick;
        _pts.Clear();
        _rectCorner = null;
        RubberBandFrom = null;
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm bên trong vùng hoặc " +
                 "[S=chọn đối tượng/U=hoàn tác/B=vẽ biên/R=quây khung/T=cài đặt/O=gốc mẫu/CO=màu/LA=lớp/TR=độ trong suốt]:";
    }

    /// <summary>
    /// Clears _netChonHo, so typing S again drops loose segments that were picked but not yet
    /// joined.
    /// </summary>
    private void PromptSelectObjects()
    {
        _step = Step.SelectObjects;
        _pts.Clear();
        _netChonHo.Clear();
        _rectCorner = null;
        RubberBandFrom = null;
        ExpectsNumericText = false;
        Prompt = "Chọn nét biên (Enter để xong):";
    }

    private void PromptAfterPattern(CommandContext ctx)
    {
        _step = Step.AfterPattern;
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm bên trong vùng hoặc " +
                 $"[SC=scale/A=góc/I=đảo] (pattern {_pattern}):";
    }

    /// <summary>
    /// The bracketed default is the current HPSCALE. Enter at this step writes it back unchanged.
    /// </summary>
    private void PromptScale(CommandContext ctx)
    {
        _step = Step.Scale;
        ExpectsNumericText = true;
        Prompt = "Hệ số scale pattern <" +
                 HpscaleCommand.FormatNumber(HpscaleCommand.ResolveValue(ctx.Settings)) + ">:";
    }

    private void PromptAngle(CommandContext ctx)
    {
        _step = Step.Angle;
        ExpectsNumericText = true;
        Prompt = "Góc pattern (độ) <" +
                 HpangCommand.FormatNumber(HpangCommand.ResolveValue(ctx.Settings)) + ">:";
    }

    /// <summary>
    /// Dialog modes are handled first and return. Modes without a case here, such as Direct,
    /// CollectObjects and PickOrigin, fall through to the step switch, where their prompts set the
    /// step.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_che is not null)
        {
            switch (_che.Value)
            {
                case HatchSessionMode.Remove:
                    // Removes the innermost collected loop containing the point and keeps the mode
                    // active for further removals. A miss does nothing.
                    var hit = BienChuaDiem(point);
                    if (hit is not null) { _phien!.Boundaries.Remove(hit); ctx.Redraw(); }
                    return CommandResult.Continue;
                case HatchSessionMode.View:
                    return CommandResult.Completed;
                case HatchSessionMode.Preview:
                    return ApDungBienDaGom(ctx);
                case HatchSessionMode.CollectBoundarySet:
                    // The hit tolerance is eight times the camera scale, the same factor used for
                    // boundary picks. Any visible entity type counts, including those on locked
                    // layers. LastOrDefault prefers the last match in ActiveEntities order.
                    var tol = ctx.Camera.Scale * 8.0;
                    var hitObj = ctx.Document.ActiveEntities.Where(e =>
                        {
                            var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == e.LayerId);
                            return layer is null || layer.IsVisible;
                        })
                        .LastOrDefault(e => e.HitTest(point, tol));
                    if (hitObj is null) { ctx.Msg("HATCH: chưa trúng đối tượng nào."); return CommandResult.Continue; }
                    // A repeated pick is not added again but still reports "1 found".
                    if (!_vatChonTap.Contains(hitObj.Id)) _vatChonTap.Add(hitObj.Id);
                    ctx.Msg(_vatChonTap.Count == 1
                        ? "1 found"
                        : $"1 found, {_vatChonTap.Count} total");
                    return CommandResult.Continue;
                case HatchSessionMode.PickSource:
                    // Completes only after a hatch was hit. A miss keeps waiting for another pick.
                    var src = HatchEditCommand.TryPickHatch(point, ctx, out _);
                    if (src is not null) { _phien!.Source = src; return CommandResult.Completed; }
                    return CommandResult.Continue;
            }
        }

        switch (_step)
        {
            case Step.GocMau:
                // Phiên hộp thoại trả điểm gốc về hộp thoại; dòng lệnh giữ gốc riêng cho lệnh này.
                if (_che == HatchSessionMode.PickOrigin)
                {
                    _phien!.PickedOrigin = point;
                    return CommandResult.Completed;
                }
                _gocMauRieng = point;
                ctx.Msg($"HATCH: gốc neo lưới nét = {point.X:0.####},{point.Y:0.####}");
                PromptPick();
                return CommandResult.Continue;
            case Step.Pattern:
                ctx.Msg("HATCH: bước này cần tên pattern, không phải một điểm.");
                return CommandResult.Continue;
            case Step.Scale:
                ctx.Msg("HATCH: bước này cần một số cho scale, không phải một điểm.");
                return CommandResult.Continue;
            case Step.Angle:
                ctx.Msg("HATCH: bước này cần một số cho góc, không phải một điểm.");
                return CommandResult.Continue;
            case Step.Island:
                ctx.Msg("HATCH: bước này cần N / O / I, không phải một điểm.");
                return CommandResult.Continue;
            case Step.Rect:
                return OnRectPoint(point, ctx);
            case Step.Freehand:
                // Each click appends a vertex and moves the rubber band to it. Closing needs at
                // least three vertices, via Enter or C.
                _pts.Add(point);
                RubberBandFrom = point;
                Prompt = "Chỉ đỉnh tiếp của biên (Enter hoặc C để đóng):";
                return CommandResult.Continue;
            case Step.SelectObjects:
                // Passing false ignores the boundary set, so a closed polyline clicked on its edge
                // is hatched even when it lies outside the set.
                var selectedBoundary = PickBoundaryOnEdge(ctx, point, false);
                if (selectedBoundary is not null)
                {
                    ctx.Msg("1 found");
                    return AddFromPolyline(ctx, selectedBoundary, null, keepSelectStep: true);
                }
                var topt = ctx.Camera.Scale * 8.0;
                var chon = UngVienBienS(ctx)
                    .LastOrDefault(e => e.HitTest(point, topt));
                switch (chon)
                {
                    // Circles become a 64-vertex polygon and are hatched at once, associated with
                    // the circle. A circle with radius ≤ 1e-9 matches no case and falls to the
                    // no-hit message.
                    case CadCircle ciroi when ciroi.Radius > 1e-9:
                        ctx.Msg("1 found");
                        var bienTron = HatchIslands.CircleToPolygon(ciroi, 64);
                        if (DaToVungNay(bienTron))
                        {
                            ctx.Msg("HATCH: vùng này đã tô rồi.");
                            return CommandResult.Continue;
                        }
                        var hatchTron = Add(ctx, bienTron, ciroi.LayerId, new[] { ciroi.Id });
                        ctx.Msg($"HATCH {hatchTron.Pattern} — biên tròn, {hatchTron.Boundary.Count} đỉnh.");
                        return CommandResult.Continue;
                    // Open pieces are only collected here. They are joined into loops when Enter
                    // is pressed at this step.
                    case CadLine or CadArc:
                    case CadPolyline { IsClosed: false }:
                        // The same entity picked twice is reported and not added again.
                        if (_netChonHo.Contains(chon))
                        {
                            ctx.Msg("HATCH: nét này đã chọn rồi.");
                            return CommandResult.Continue;
                        }
                        _netChonHo.Add(chon);
                        ctx.Msg(_netChonHo.Count == 1
                            ? "1 found"
                            : $"1 found, {_netChonHo.Count} total");
                        ctx.Msg(chon is CadArc
                            ? "HATCH: cung chưa khép kín — chọn thêm nét nối cho kín rồi Enter."
                            : "HATCH: nét hở — chọn thêm nét nối cho kín rồi Enter.");
                        return CommandResult.Continue;
                    default:
                        ctx.Msg("HATCH: chưa trúng nét biên nào.");
                        return CommandResult.Continue;
                }
            default:
                // Pick-inside: an edge hit or an uncut enclosing polyline wins. Otherwise
                // gap-tolerant detection runs.
                var polyPick = PickBoundaryOnEdge(ctx, point) ?? PickEnclosingKhongBiChia(ctx, point);
                if (polyPick is not null)
                    return AddFromPolyline(ctx, polyPick, point);

                if (TryGapTolerantBoundary(ctx, point, out var loop))
                {
                    // Association ids are the lines and polylines that lie on the detected loop
                    // within HPGAPTOL, filtered by the boundary set when one is active.
                    var boundAssoc = HatchAssociation.EntitiesOnLoop(UngVienBien(ctx), loop, ctx.Settings.HpgaptolValue)
                        .Select(e => e.Id).ToList();
                    if (DaToVungNay(loop))
                    {
                        ctx.Msg("HATCH: vùng này đã tô rồi.");
                        PromptPick();
                        return CommandResult.Continue;
                    }
                    // The clicked point is stored as the seed with the boundary.
                    var h = Add(ctx, loop, bienIds: boundAssoc, seed: point);
                    ctx.Msg($"HATCH {h.Pattern} — {h.Boundary.Count} đỉnh.");
                    PromptPick();
                    return CommandResult.Continue;
                }

                ctx.Msg("HATCH: không tìm thấy vùng kín nào quanh điểm đó.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// The first click stores a corner. The second builds an axis-aligned rectangle from both
    /// corners. While queueing, that second click commits the rectangle together with everything
    /// queued before it, which ends the command.
    /// </summary>
    private CommandResult OnRectPoint(Vec2 point, CommandContext ctx)
    {
        if (_rectCorner is null)
        {
            _rectCorner = point;
            RubberBandFrom = point;
            Prompt = "Chỉ góc đối diện (khung chữ nhật):";
            return CommandResult.Continue;
        }
        var h = Add(ctx, RectBoundary(_rectCorner.Value, point));
        ctx.Msg($"HATCH khung {h.Pattern} — {h.Boundary.Count} đỉnh.");
        return DangCho ? ChotCacBienCho(ctx) : CommandResult.Completed;
    }

    /// <summary>
    /// Checks run in a fixed order: dialog modes, Pattern, the gradient range, AfterPattern,
    /// Island, Mau, Lop, TrongSuot, Scale, Angle, then Enter and the global keywords. At those
    /// earlier steps a letter such as S or T is read as the step's answer.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = (text ?? "").Trim();

        // These dialog modes accept only Enter. Any other text is ignored and the mode stays
        // active.
        if (_che is HatchSessionMode.PickOrigin or HatchSessionMode.PickSource or HatchSessionMode.CollectBoundarySet or HatchSessionMode.View or HatchSessionMode.Preview)
        {
            if (s.Length == 0) return OnEnter(ctx);
            return CommandResult.Continue;
        }

        if (_step == Step.Pattern)
        {
            if (s.Length == 0)
            {
                ctx.Msg("HATCH: nhập SOLID, ANSI31, ANSI32, ANSI37, LINE, DOTS hoặc BRICK.");
                return CommandResult.Continue;
            }

            // G mở chuỗi hỏi cài đặt chuyển sắc (tên, màu, sắc độ, góc, canh giữa).
            if (Key(s, "G", "GRADIENT"))
            {
                // The draft is loaded from the GF* variables, so each gradient prompt shows the
                // current system values as its default.
                _chuyenSacDangHoi = ChuyenSac.TuBienHeThong(ctx.Settings);
                PromptGradientName();
                return CommandResult.Continue;
            }

            SetPattern(s, ctx);
            // Example: P then ANSI31 asks for scale, then angle, then AfterPattern. P then SOLID,
            // or T then ANSI31, goes straight to AfterPattern.
            if (_batDauTuChuP && _pattern != "SOLID")
            {
                _batBuocSauPattern = true;
                PromptScale(ctx);
            }
            else
            {
                PromptAfterPattern(ctx);
            }
            return CommandResult.Continue;
        }

        // All six gradient steps share one handler. This range test is why the enum order of those
        // members matters.
        if (_step is >= Step.GradientName and <= Step.GradientSacDo)
            return OnGradientText(s, ctx);

        if (_step == Step.AfterPattern)
        {
            if (s.Length == 0) { PromptPick(); return CommandResult.Continue; }
            if (Key(s, "SC", "SCALE")) { PromptScale(ctx); return CommandResult.Continue; }
            if (Key(s, "A", "ANGLE")) { PromptAngle(ctx); return CommandResult.Continue; }
            if (Key(s, "I", "ISLAND"))
            {
                _step = Step.Island;
                // HPISLANDDETECTION 0 shows N and 1 shows O. Any other value shows I.
                var macDinh = HpislanddetectionCommand.ResolveCount(ctx.Settings) switch
                {
                    0 => "N", 1 => "O", _ => "I"
                };
                Prompt = $"Kiểu đảo [N=normal/O=outer/I=ignore] <{macDinh}>:";
                return CommandResult.Continue;
            }
        }

        if (_step == Step.Island)
        {
            // Empty input keeps the current setting, and unknown text maps to null. The casts make
            // the switch type int? so null can mark a rejection.
            var giaTri = s.ToUpperInvariant() switch
            {
                "" => HpislanddetectionCommand.ResolveCount(ctx.Settings),
                "NORMAL" or "N" => (int?)0,
                "OUTER" or "O" => 1,
                "IGNORE" or "I" => 2,
                _ => (int?)null
            };
            if (giaTri is null)
            {
                ctx.Msg("HATCH: chỉ nhận N (normal) / O (outer) / I (ignore).");
                return CommandResult.Continue;
            }
            // Writes the system setting itself, so the chosen island style also applies beyond
            // this command.
            ctx.Settings.HpislanddetectionCount = giaTri.Value;
            ctx.Msg("HATCH: kiểu đảo = " + HpislanddetectionCommand.FormatHpislanddetectionLabel(giaTri.Value));
            PromptAfterPattern(ctx);
            return CommandResult.Continue;
        }

        if (_step == Step.Mau)
        {
            if (s.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
            {
                // BYLAYER is stored as colour 256, which Add then assigns to ColorIndex.
                _mauRieng = 256;
                ctx.Msg("HATCH: màu vùng tô = theo lớp.");
                PromptPick();
                return CommandResult.Continue;
            }
            // Shows AciColor's own error when it gives one, and a generic range message otherwise.
            if (!AciColor.TryParse(s, out var aci, out var loiMau))
            {
                ctx.Msg("HATCH: " + (loiMau ?? "màu phải là số ACI 1–255 hoặc BYLAYER."));
                return CommandResult.Continue;
            }

            _mauRieng = aci;
            ctx.Msg($"HATCH: màu vùng tô = {AciColor.Describe(aci)}.");
            PromptPick();
            return CommandResult.Continue;
        }

        if (_step == Step.Lop)
        {
            // Matches an existing layer name case-insensitively. An unknown name re-prompts, and
            // no layer is created.
            var layer = ctx.Document.Layers.FirstOrDefault(l => string.Equals(l.Name, s, StringComparison.OrdinalIgnoreCase));
            if (layer is null)
            {
                ctx.Msg($"HATCH: không có lớp '{s}'.");
                return CommandResult.Continue;
            }

            _lopRieng = layer.Id;
            ctx.Msg($"HATCH: vùng tô sẽ nằm ở lớp {layer.Name}.");
            PromptPick();
            return CommandResult.Continue;
        }

        if (_step == Step.TrongSuot)
        {
            // Free text is switched off first and turned back on only when the input is rejected,
            // so the user can retry at the same step.
            ExpectsFreeText = false;
            // ByLayer or ByBlock clears any numeric transparency chosen earlier.
            if (TransparencyCommand.TryParseKind(s, out var kind))
            {
                _kieuTrongSuotRieng = kind;
                _trongSuotRieng = null;
                ctx.Msg($"HATCH: độ trong suốt vùng tô = {(kind == TransparencyMode.ByBlock ? "ByBlock" : "ByLayer")}.");
                PromptPick();
                return CommandResult.Continue;
            }

            if (!NumberInput.TryParse(s, out var pt) || pt < 0 || pt > 90)
            {
                ExpectsFreeText = true;
                ctx.Msg("HATCH: độ trong suốt phải là ByLayer, ByBlock hoặc số trong khoảng 0–90.");
                return CommandResult.Continue;
            }

            // 0 and 90 are both accepted, and the value is rounded to a whole percent: 42.6
            // becomes 43. 90.4 is rejected before rounding.
            _trongSuotRieng = (int)Math.Round(pt);
            _kieuTrongSuotRieng = null;
            ctx.Msg($"HATCH: độ trong suốt vùng tô = {_trongSuotRieng}%.");
            PromptPick();
            return CommandResult.Continue;
        }

        if (_step == Step.Scale)
        {
            // NaN is only a placeholder that TryParseValue overwrites. The accepted value goes
            // into HPSCALE itself, not into a per-command field.
            var st = s.Length == 0
                ? HpscaleCommand.ResolveValue(ctx.Settings)
                : double.NaN;
            if (s.Length > 0 && !HpscaleCommand.TryParseValue(s, out st))
            {
                ctx.Msg("HATCH: hệ số scale phải là số > 0.");
                return CommandResult.Continue;
            }
            ctx.Settings.HpscaleValue = st;
            if (_batBuocSauPattern) PromptAngle(ctx);
            else PromptAfterPattern(ctx);
            return CommandResult.Continue;
        }
        if (_step == Step.Angle)
        {
            var st = s.Length == 0
                ? HpangCommand.ResolveValue(ctx.Settings)
                : double.NaN;
            if (s.Length > 0 && !HpangCommand.TryParseValue(s, out st))
            {
                ctx.Msg("HATCH: góc pattern phải là số (độ).");
                return CommandResult.Continue;
            }
            // Writes HPANG and ends the forced P sequence, so later scale changes return to
            // AfterPattern.
            ctx.Settings.HpangValue = st;
            _batBuocSauPattern = false;
            PromptAfterPattern(ctx);
            return CommandResult.Continue;
        }

        // Enter at the remaining steps is handled by OnEnter, which commits queued boundaries from
        // the pick step.
        if (s.Length == 0) return OnEnter(ctx);

        // C closes only with at least three vertices. With fewer, it reaches the unknown-input
        // message.
        if (_step == Step.Freehand && s.Equals("C", StringComparison.OrdinalIgnoreCase) && _pts.Count >= 3)
            return FinishFreehand(ctx);

        if (Key(s, "S", "SELECT"))
        {
            PromptSelectObjects();
            return CommandResult.Continue;
        }

        // The undo route depends on where the last area lives: collected in the session, queued in
        // _cho, or already in the document.
        if (Key(s, "U", "UNDO"))
        {
            if (_made.Count == 0)
            {
                ctx.Msg("HATCH: chưa tô vùng nào trong lệnh này để hoàn tác.");
                return CommandResult.Continue;
            }
            var badDi = _made[^1];
            _made.RemoveAt(_made.Count - 1);
            // While collecting, this drops the last session boundary and its parallel slot.
            // Nothing was added to the document, so no document undo runs.
            if (DangGom)
            {
                if (_phien!.Boundaries.Count > 0) _phien.Boundaries.RemoveAt(_phien.Boundaries.Count - 1);
                _bienGiuLai.RemoveAt(_bienGiuLai.Count - 1);
                ctx.Msg($"HATCH: đã bỏ vùng vừa tô ({badDi.Boundary.Count} đỉnh).");
                ctx.Redraw();
                return CommandResult.Continue;
            }
            // While queueing, this drops the last queued boundary. Only _cho, _made and
            // _bienGiuLai change.
            if (DangCho && _cho.Count > 0)
            {
                _cho.RemoveAt(_cho.Count - 1);
                _bienGiuLai.RemoveAt(_bienGiuLai.Count - 1);
                ctx.Msg($"HATCH: đã bỏ vùng vừa tô ({badDi.Boundary.Count} đỉnh).");
                ctx.Redraw();
                return CommandResult.Continue;
            }
            // Biên giữ lại (HPBOUNDRETAIN) là một bước hoàn tác riêng nên phải hoàn tác thêm một lần.
            var coBien = _bienGiuLai.Count > 0 && _bienGiuLai[^1] is not null;
            // The parallel slot is popped even when it holds null, keeping _bienGiuLai aligned
            // with _made.
            if (_bienGiuLai.Count > 0)
                _bienGiuLai.RemoveAt(_bienGiuLai.Count - 1);
            ctx.Undo.Undo();
            if (coBien) ctx.Undo.Undo(); // bỏ biên giữ lại
            ctx.Msg($"HATCH: đã bỏ vùng vừa tô ({badDi.Boundary.Count} đỉnh).");
            ctx.Redraw();
            return CommandResult.Continue;
        }

        if (Key(s, "O", "ORIGIN"))
        {
            _step = Step.GocMau;
            RubberBandFrom = null;
            Prompt = "Chỉ gốc neo lưới nét mẫu tô:";
            return CommandResult.Continue;
        }

        // COLOUR is accepted alongside CO and COLOR.
        if (Key(s, "CO", "COLOR") || s.Equals("COLOUR", StringComparison.OrdinalIgnoreCase))
        {
            _step = Step.Mau;
            Prompt = "Màu vùng tô (ACI 1–255, hoặc BYLAYER):";
            return CommandResult.Continue;
        }

        if (Key(s, "LA", "LAYER"))
        {
            _step = Step.Lop;
            ExpectsFreeText = true;
            Prompt = $"Lớp cho vùng tô <{CLayerCommand.GetCurrentLayerName(ctx.Document)}>:";
            return CommandResult.Continue;
        }

        if (Key(s, "TR", "TRANSPARENCY"))
        {
            _step = Step.TrongSuot;
            ExpectsFreeText = true;
            ExpectsNumericText = false;
            Prompt = "Độ trong suốt của vùng tô [ByLayer/ByBlock/0–90]:";
            return CommandResult.Continue;
        }

        // T and P both open the pattern step. Only P arms the forced scale and angle prompts.
        if (Key(s, "T", "SETTINGS") || s.Equals("P", StringComparison.OrdinalIgnoreCase))
        {
            _step = Step.Pattern;
            _batDauTuChuP = s.Equals("P", StringComparison.OrdinalIgnoreCase);
            Prompt = "Pattern SOLID / ANSI31 / ANSI32 / ANSI37 / LINE / DOTS / BRICK:";
            ctx.Msg("HATCH: cài đặt mới có pattern.");
            return CommandResult.Continue;
        }

        // "P ANSI31" sets the pattern inline and stays on the current step. A bare P was already
        // caught above.
        if (s.StartsWith("P ", StringComparison.OrdinalIgnoreCase))
        {
            SetPattern(s[2..].Trim(), ctx);
            return CommandResult.Continue;
        }

        if (Key(s, "R", "RECT"))
        {
            _step = Step.Rect;
            _pts.Clear();
            _rectCorner = null;
            RubberBandFrom = null;
            Prompt = "Chỉ góc thứ nhất (khung chữ nhật):";
            return CommandResult.Continue;
        }

        if (Key(s, "B", "BOUNDARY"))
        {
            _step = Step.Freehand;
            _pts.Clear();
            RubberBandFrom = null;
            Prompt = "Chỉ đỉnh thứ nhất của biên:";
            return CommandResult.Continue;
        }

        // Unknown text leaves the step unchanged.
        ctx.Msg("HATCH: chỉ một điểm bên trong vùng, hoặc S / U / T / O / CO / LA / TR.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Choosing a normal pattern drops any active gradient, so NewHatch goes back to _pattern.
    /// </summary>
    private void SetPattern(string raw, CommandContext ctx)
    {
        _pattern = TenMauTo(raw);
        _chuyenSac = null; // chọn pattern thường thì bỏ chuyển sắc
        ctx.Msg("HATCH pattern = " + _pattern);
    }

    private void PromptGradientName()
    {
        _step = Step.GradientName;
        ExpectsFreeText = true;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        Prompt = "Tên gradient hoặc [?/S=một màu/T=hai màu] " +
                 $"<{_chuyenSacDangHoi?.Ten ?? "GR_LINEAR"}>:";
    }

    /// <summary>
    /// The wording depends on the colour mode, but either way the answer goes into Mau1.
    /// </summary>
    private void PromptGradientMau1()
    {
        _step = Step.GradientMau1;
        ExpectsFreeText = false;
        ExpectsNumericText = true;
        var c = _chuyenSacDangHoi!;
        Prompt = c.MotMau
            ? $"Màu gradient (ACI 1–255) <{c.Mau1}>:"
            : $"Màu thứ nhất (ACI 1–255) <{c.Mau1}>:";
    }

    /// <summary>
    /// Flow: a name or Enter moves to the angle prompt, then to the centre question, which commits.
    /// S or T instead moves to the colour prompts: Mau1, then tint (one colour) or Mau2 (two
    /// colours), then back to the name prompt. The draft is created lazily if it is missing.
    /// </summary>
    private CommandResult OnGradientText(string s, CommandContext ctx)
    {
        var c = _chuyenSacDangHoi ?? (_chuyenSacDangHoi = ChuyenSac.TuBienHeThong(ctx.Settings));
        switch (_step)
        {
            case Step.GradientName:
                if (s == "?")
                {
                    ctx.Msg($"HATCH: các kiểu gradient — {string.Join(", ", GradientNames.All)}.");
                    return CommandResult.Continue;
                }
                // Gradient steps are routed before the global keywords, so S and T here mean
                // single and two colours, not select and settings.
                if (Key(s, "S", "SINGLE")) { c.MotMau = true; PromptGradientMau1(); return CommandResult.Continue; }
                if (Key(s, "T", "TWO")) { c.MotMau = false; PromptGradientMau1(); return CommandResult.Continue; }
                // Empty input keeps the draft's name and moves on to the angle prompt.
                if (s.Length > 0)
                {
                    if (!GradientNames.TryNormalize(s, out var ten))
                    {
                        ctx.Msg($"HATCH: không có gradient tên '{s}' — gõ ? để xem danh sách.");
                        return CommandResult.Continue;
                    }
                    c.Ten = ten;
                }
                _step = Step.GradientAngle;
                ExpectsFreeText = false; ExpectsNumericText = true;
                Prompt = $"Góc gradient <{GfangCommand.FormatNumber(c.GocDo)}>:";
                return CommandResult.Continue;

            case Step.GradientMau1:
            case Step.GradientMau2:
                // Mau1 and Mau2 share this branch. After Mau1, one-colour mode asks for tint and
                // two-colour mode asks for Mau2. After Mau2, the name prompt returns.
                var laThu1 = _step == Step.GradientMau1;
                if (s.Length > 0)
                {
                    if (!TryParseMauChuyenSac(s, out var mau))
                    {
                        ctx.Msg("HATCH: màu gradient phải là số ACI 1–255 hoặc tên màu.");
                        return CommandResult.Continue;
                    }
                    if (laThu1) c.Mau1 = mau; else c.Mau2 = mau;
                }
                if (laThu1 && c.MotMau)
                {
                    _step = Step.GradientSacDo;
                    Prompt = "Sắc độ (0 = tối … 1 = sáng) " +
                             $"<{GfclrlumCommand.FormatNumber(c.SacDo)}>:";
                }
                else if (laThu1)
                {
                    _step = Step.GradientMau2;
                    Prompt = $"Màu thứ hai (ACI 1–255) <{c.Mau2}>:";
                }
                else PromptGradientName();
                return CommandResult.Continue;

            case Step.GradientSacDo:
                if (s.Length > 0)
                {
                    // The tint range is inclusive: 0 and 1 are both accepted.
                    if (!NumberInput.TryParse(s, out var sacDo) || sacDo < 0 || sacDo > 1)
                    {
                        ctx.Msg("HATCH: sắc độ phải là số trong khoảng 0–1 (0 = tối, 1 = sáng).");
                        return CommandResult.Continue;
                    }
                    c.SacDo = sacDo;
                }
                PromptGradientName();
                return CommandResult.Continue;

            case Step.GradientAngle:
                if (s.Length > 0)
                {
                    if (!GfangCommand.TryParseValue(s, out var goc))
                    {
                        ctx.Msg("HATCH: góc gradient phải là số (độ).");
                        return CommandResult.Continue;
                    }
                    c.GocDo = goc;
                }
                _step = Step.GradientCenter;
                ExpectsNumericText = false;
                Prompt = $"Canh giữa gradient? [Y/N] <{(c.CanhGiua ? "Y" : "N")}>:";
                return CommandResult.Continue;

            case Step.GradientCenter:
                if (s.Length > 0)
                {
                    // Y/YES and N/NO are accepted in any case. Anything else re-asks without
                    // advancing.
                    switch (s.ToUpperInvariant())
                    {
                        case "Y" or "YES": c.CanhGiua = true; break;
                        case "N" or "NO": c.CanhGiua = false; break;
                        default:
                            ctx.Msg("HATCH: trả lời Y hoặc N.");
                            return CommandResult.Continue;
                    }
                }
                // Commits the draft as the active gradient and writes it back to the GF*
                // variables, so the next run starts from these values.
                _chuyenSac = c;
                _chuyenSacDangHoi = null;
                c.GhiNguocBienHeThong(ctx.Settings);
                ctx.Msg($"HATCH: tô chuyển sắc {c.MoTa()}.");
                PromptPick();
                return CommandResult.Continue;

            default:
                return CommandResult.Continue;
        }
    }

    // Màu gradient nhận số ACI hoặc tên màu, trong khoảng 1–255.
    private static bool TryParseMauChuyenSac(string s, out int mau)
    {
        // A parsed colour outside 1–255, such as 0 or 256, is rejected even when AciColor accepts
        // it.
        if (AciColor.TryParse(s, out var aci, out _)) { mau = aci; return mau >= 1 && mau <= 255; }
        mau = 0; return false;
    }

    /// <summary>
    /// Only the exact letter or full word matches, case-insensitively. "SEL" matches neither "S"
    /// nor "SELECT".
    /// </summary>
    private static bool Key(string input, string letter, string word)
        => input.Equals(letter, StringComparison.OrdinalIgnoreCase)
           || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Dialog modes are handled first. Steps that expect an answer take their default. Otherwise
    /// Enter commits the queue or finishes with what was made.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_che is not null)
        {
            switch (_che.Value)
            {
                case HatchSessionMode.Preview:
                    return ApDungBienDaGom(ctx);
                case HatchSessionMode.Remove:
                case HatchSessionMode.View:
                case HatchSessionMode.PickSource:
                    return CommandResult.Completed;
                case HatchSessionMode.CollectBoundarySet:
                    // With no picks, the session's existing boundary set is left unchanged.
                    if (_vatChonTap.Count > 0)
                    {
                        _phien!.BoundarySet = new HashSet<Guid>(_vatChonTap);
                        _phien.UseBoundarySet = true;
                        ctx.Msg($"HATCH: tập biên có {_vatChonTap.Count} đối tượng.");
                    }
                    return CommandResult.Completed;
            }
        }

        switch (_step)
        {
            case Step.Pattern:
                ctx.Msg("HATCH: nhập SOLID, ANSI31, ANSI32, ANSI37, LINE, DOTS hoặc BRICK.");
                return CommandResult.Continue;
            case Step.AfterPattern:
                PromptPick();
                return CommandResult.Continue;
            case Step.Scale:
                // Writes the resolved current value back, so Enter accepts the bracketed default.
                ctx.Settings.HpscaleValue = HpscaleCommand.ResolveValue(ctx.Settings);
                if (_batBuocSauPattern) PromptAngle(ctx);
                else PromptAfterPattern(ctx);
                return CommandResult.Continue;
            case Step.Angle:
                ctx.Settings.HpangValue = HpangCommand.ResolveValue(ctx.Settings);
                _batBuocSauPattern = false;
                PromptAfterPattern(ctx);
                return CommandResult.Continue;
            case Step.Island:
                ctx.Settings.HpislanddetectionCount = HpislanddetectionCommand.ResolveCount(ctx.Settings);
                PromptAfterPattern(ctx);
                return CommandResult.Continue;
            case Step.GradientName:
            case Step.GradientAngle:
            case Step.GradientCenter:
            case Step.GradientMau1:
            case Step.GradientMau2:
            case Step.GradientSacDo:
                // Enter ở đây là nhận giá trị mặc định của bước đang hỏi.
                return OnGradientText("", ctx);
            // Joins the picked loose segments into loops and hatches them, then returns to
            // pick-inside instead of finishing.
            case Step.SelectObjects:
                ToCacNetHoDaChon(ctx);
                PromptPick();
                return CommandResult.Continue;
            case Step.Freehand:
                // Fewer than three vertices cancels the whole command, not just the freehand
                // boundary.
                if (_pts.Count >= 3) return FinishFreehand(ctx);
                ctx.Msg("HATCH: cần ít nhất 3 đỉnh để khép biên.");
                return CommandResult.Cancelled;
            // Only a pending first corner cancels. With no corner yet, the rectangle step falls
            // through to the commit below.
            case Step.Rect when _rectCorner is not null:
                ctx.Msg("HATCH: cần góc đối diện của khung.");
                return CommandResult.Cancelled;
        }

        if (DangCho) return ChotCacBienCho(ctx);
        // Reached when nothing is being queued, for example in Apply mode.
        if (_made.Count > 0)
        {
            ctx.Msg($"HATCH: {_made.Count} vùng.");
            return CommandResult.Completed;
        }

        ctx.Msg("HATCH: chưa tô vùng nào.");
        return CommandResult.Cancelled;
    }

    /// <summary>
    /// The queue is grouped before _dangChot is set. With _dangChot true, each Add creates a real
    /// hatch inside one undo group. The finally block restores the flag and empties the queue even
    /// if creation throws.
    /// </summary>
    private CommandResult ChotCacBienCho(CommandContext ctx)
    {
        if (_cho.Count == 0)
        {
            ctx.Msg("HATCH: chưa tô vùng nào.");
            return CommandResult.Cancelled;
        }

        // Nhóm các biên đang chờ rồi tạo vùng tô thật trong một nhóm hoàn tác.
        var me = NhomBienDeTo(ctx, _cho);
        // _made and _bienGiuLai held preview hatches for the queued entries. Clearing them means
        // they list only the real hatches after the commit.
        _made.Clear();
        _bienGiuLai.Clear();
        _dangChot = true;
        ctx.Undo.BeginGroup();
        try
        {
            // HPSEPARATE=1 tô mỗi biên thành một vùng riêng; HPSEPARATE=0 gộp các biên
            // thành một vùng có lỗ. Mỗi vùng mang tập biên riêng để liên kết biên.
            foreach (var (entry, boDau) in me)
            {
                Add(ctx, entry.Loop, entry.LayerId, entry.SourceIds.Count > 0 ? entry.SourceIds : null,
                    entry.Seed, boDau);
            }
        }
        finally
        {
            ctx.Undo.EndGroup("HATCH");
            _dangChot = false;
            _cho.Clear();
        }

        ctx.Msg($"HATCH: {_made.Count} vùng.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Adds the freehand boundary from a copy of the vertices without a duplicate check. While
    /// queueing, it commits straight away, ending the command.
    /// </summary>
    private CommandResult FinishFreehand(CommandContext ctx)
    {
        var h = Add(ctx, _pts.ToList());
        ctx.Msg($"HATCH {h.Pattern} — {h.Boundary.Count} đỉnh.");
        return DangCho ? ChotCacBienCho(ctx) : CommandResult.Completed;
    }

    /// <summary>
    /// Checks the session's collected loops, the queue and the hatches made in this run, using the
    /// same ordered per-vertex comparison as CungVong.
    /// </summary>
    private bool DaToVungNay(IReadOnlyList<Vec2> bien)
    {
        if (DangGom && _phien!.Boundaries.Any(m => CungVong(m.Loop, bien))) return true;
        if (DangCho && _cho.Any(m => CungVong(m.Loop, bien))) return true;
        foreach (var h in _made)
        {
            // Cùng vòng là cùng số đỉnh và cùng vị trí theo thứ tự.
            if (h.Boundary.Count != bien.Count) continue;
            var trung = true;
            for (var i = 0; i < bien.Count && trung; i++)
                trung = Vec2.Distance(h.Boundary[i], bien[i]) < 1e-6;
            if (trung) return true;
        }
        return false;
    }

    private CommandResult AddFromPolyline(CommandContext ctx, CadPolyline pl, Vec2? seed = null, bool keepSelectStep = false)
    {
        // Rejects polylines with fewer than three vertices. Arc segments are flattened so the
        // hatch boundary is a plain polygon.
        if (pl.Vertices.Count < 3) { ctx.Msg("HATCH: biên cần ít nhất 3 đỉnh."); return CommandResult.Continue; }
        var polygon = pl.HasArcs ? pl.Flatten() : pl.Vertices;
        if (DaToVungNay(polygon))
        {
            ctx.Msg("HATCH: vùng này đã tô rồi.");
            if (!keepSelectStep) PromptPick();
            return CommandResult.Continue;
        }
        // The hatch is associated with the polyline itself. keepSelectStep keeps the selection
        // prompt active for more picks.
        var h = Add(ctx, polygon, pl.LayerId, new[] { pl.Id }, seed);
        ctx.Msg($"HATCH {h.Pattern} — {h.Boundary.Count} đỉnh.");
        if (!keepSelectStep) PromptPick();
        return CommandResult.Continue;
    }

    private void ToCacNetHoDaChon(CommandContext ctx)
    {
        if (_netChonHo.Count == 0) return;
        var segments = new List<(Vec2 A, Vec2 B)>();
        foreach (var n in _netChonHo)
        {
            switch (n)
            {
                case CadLine ln:
                    segments.Add((ln.Start, ln.End));
                    break;
                case CadArc arc:
                    // An arc becomes a chain of chords between its sample points.
                    var pts = arc.SamplePoints(32);
                    for (var i = 0; i < pts.Count - 1; i++)
                        segments.Add((pts[i], pts[i + 1]));
                    break;
                // Consecutive vertices only: no closing segment is added, because only open
                // polylines reach this list.
                case CadPolyline pl:
                    var poly = pl.HasArcs ? pl.Flatten() : pl.Vertices;
                    for (var i = 0; i < poly.Count - 1; i++)
                        segments.Add((poly[i], poly[i + 1]));
                    break;
            }
        }
        var loops = HatchIslands.ClosedLoopsFrom(segments);
        // Every loop found gets the ids of all selected pieces and the first piece's layer. The
        // list is cleared before the result is checked, so after a failure the pieces must be
        // picked again.
        var assoc = _netChonHo.Select(e => e.Id).ToList();
        var layerId = _netChonHo[0].LayerId;
        _netChonHo.Clear();
        if (loops.Count == 0)
        {
            ctx.Msg("HATCH: các nét đã chọn không khép kín — không tô. Chọn thêm nét nối cho kín, hoặc bấm vào bên trong vùng.");
            return;
        }
        foreach (var loop in loops)
        {
            // Loops with fewer than three vertices, or ones already hatched, are skipped without a
            // message.
            if (loop.Count < 3 || DaToVungNay(loop)) continue;
            var h = Add(ctx, loop, layerId, seed: null, bienIds: assoc);
            ctx.Msg($"HATCH {h.Pattern} — {h.Boundary.Count} đỉnh (ghép từ nét rời).");
        }
    }

    /// <summary>
    /// Selection candidates exclude entities on hidden or locked layers. An entity whose layer is
    /// not found still counts.
    /// </summary>
    private static IEnumerable<Entity> UngVienBienS(CommandContext ctx)
        => ctx.Document.ActiveEntities
            .Where(e => e is CadCircle or CadLine or CadArc
                        or CadPolyline { IsClosed: false })
            .Where(e =>
            {
                var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == e.LayerId);
                return layer is null || (layer.IsVisible && !layer.IsLocked);
            });

    /// <summary>
    /// Builds the hatch first in every mode, so _made and previews have an object. While collecting
    /// or queueing, the boundary is only recorded. Otherwise this sets association, layer, colour
    /// and transparency, adds the hatch with undo, reorders drawing and may keep the boundary.
    /// </summary>
    private CadHatch Add(CommandContext ctx, IReadOnlyList<Vec2> boundary,
        Guid? layerId = null, IReadOnlyList<Guid>? bienIds = null, Vec2? seed = null,
        IReadOnlySet<Guid>? khongLamDao = null)
    {
        var h = NewHatch(ctx, boundary, khongLamDao);

        // Phiên gom của hộp thoại và phiên chờ Enter chỉ ghi lại biên; vùng tô thật tạo sau.
        if (DangGom)
        {
            // FromSelect records whether the boundary came from the select step. NhomBienDeTo
            // later uses it to keep those source edges out of island detection.
            _phien!.Boundaries.Add(new HatchBoundaryEntry
            {
                Loop = boundary.ToList(),
                SourceIds = bienIds?.ToList() ?? new(),
                Seed = seed,
                LayerId = layerId,
                FromSelect = _step == Step.SelectObjects
            });
            _made.Add(h);
            _bienGiuLai.Add(null);
            return h;
        }

        if (DangCho)
        {
            _cho.Add(new HatchBoundaryEntry
            {
                Loop = boundary.ToList(),
                SourceIds = bienIds?.ToList() ?? new(),
                Seed = seed,
                LayerId = layerId,
                FromSelect = _step == Step.SelectObjects
            });
            _made.Add(h);
            _bienGiuLai.Add(null);
            return h;
        }

        var boundAssoc = bienIds;
        // With association on, the id list is replaced by GomIdDao's result over visible non-hatch
        // entities, skipping khongLamDao.
        if (bienIds is { Count: > 0 } && HpassocCommand.ResolveEnabled(ctx.Settings) == 1)
        {
            boundAssoc = HatchAssociation.GomIdDao(
                VisibleCandidates(ctx).Where(e => khongLamDao is null || !khongLamDao.Contains(e.Id)),
                h.Boundary, h.IslandStyle, bienIds);
        }

        // When Attach fails, the hatch is still added, only without boundary association.
        if (bienIds is { Count: > 0 } && HpassocCommand.ResolveEnabled(ctx.Settings) == 1
            && !HatchAssociation.Attach(h, boundAssoc, seed, h.IslandStyle))
            ctx.Msg($"HATCH: biên gồm {bienIds.Count} nét, quá {32} — vùng tô này không liên kết biên.");
        // HPLAYER lái lớp vùng tô; HATCHASSOCIATIVITY vẫn trói nét biên gốc ở trên.
        var lopDich = (ctx.Settings.HplayerPath ?? "").Trim();
        // Empty or "." keeps the current layer. Any other name is looked up and created if
        // missing.
        if (lopDich.Length > 0 && lopDich != ".")
            h.LayerId = ctx.Document.GetOrCreateLayer(lopDich).Id;

        // Màu hiện hành, rồi HPCOLOR nếu không theo màu hiện hành; sau đó kiểu nét hiện hành.
        ColorCommand.ApplyCurrentColor(h, ctx);
        if (!ctx.Settings.HpcolorUseCurrent)
            h.ColorIndex = ctx.Settings.HpcolorCount;
        LinetypeCommand.ApplyCurrentLinetype(h, ctx);

        // Per-command overrides are applied last, so CO and LA win over HPCOLOR and HPLAYER.
        if (_mauRieng is not null) h.ColorIndex = _mauRieng.Value;
        if (_lopRieng is not null) h.LayerId = _lopRieng.Value;
        // ByLayer and ByBlock reset the numeric transparency to 0. A percentage forces Legacy
        // mode.
        if (_kieuTrongSuotRieng is not null)
        {
            // HTRANSPARENCY nhận 0–90 hoặc ByLayer/ByBlock.
            h.TransparencyMode = _kieuTrongSuotRieng.Value;
            h.Transparency = 0;
        }
        else if (_trongSuotRieng is not null)
        {
            h.Transparency = _trongSuotRieng.Value;
            h.TransparencyMode = TransparencyMode.Legacy;
        }
        // The hatch and its draw-order change share one undo group. The retained boundary is added
        // after the group closes, so it is a separate undo step.
        ctx.Undo.BeginGroup();
        ctx.AddWithUndo(h, "HATCH");
        SapXepThuTuVe(ctx, h, bienIds);
        ctx.Undo.EndGroup("HATCH");
        _made.Add(h);
        _bienGiuLai.Add(GiuLaiBien(ctx, boundary, h));
        return h;
    }

    /// <summary>
    /// HPDRAWORDER 0 and 2 leave the order alone. 1 moves the hatch to the start of the construct's
    /// list. 4 places it right after the last boundary entity, and any other value right before the
    /// first. Example: [A, B(boundary), C, H] gives [A, B, H, C] for 4 and [A, H, B, C] for 3.
    /// </summary>
    private static void SapXepThuTuVe(CommandContext ctx, CadHatch hatch, IReadOnlyList<Guid>? bienIds)
    {
        var mode = HpdraworderCommand.ResolveCount(ctx.Settings);
        if (mode is 0 or 2) return;
        var layer = ctx.Document.ActiveConstruct;
        if (layer is null) return;
        var before = layer.Entities.ToList();
        if (before.FindIndex(e => e.Id == hatch.Id) < 0) return;
        var others = before.Where(e => e.Id != hatch.Id).ToList();
        int insertAt;
        if (mode == 1)
            insertAt = 0;
        else
        {
            // Prefers the ids passed in and falls back to the hatch's own BoundaryEntityIds. If no
            // boundary entity is found, the order is left as is.
            var ids = (bienIds is { Count: > 0 }
                ? bienIds
                : hatch.BoundaryEntityIds).ToHashSet();
            if (mode == 4)
            {
                var last = others.FindLastIndex(e => ids.Contains(e.Id));
                if (last < 0) return;
                insertAt = last + 1;
            }
            else
            {
                insertAt = others.FindIndex(e => ids.Contains(e.Id));
                if (insertAt < 0) return;
            }
        }
        var after = others.ToList();
        after.Insert(insertAt, hatch);
        // When the order would not change, no undo entry is pushed.
        if (after.Select(e => e.Id).SequenceEqual(before.Select(e => e.Id))) return;
        DrawOrderCommand.ApplyEntityOrder(layer, after);
        // The undo entry restores the whole list captured before the move, and redo reapplies the
        // new list.
        ctx.Undo.Push(new LambdaUndo("HATCH", () => { DrawOrderCommand.ApplyEntityOrder(layer, before); ctx.Redraw(); }, () => { DrawOrderCommand.ApplyEntityOrder(layer, after); ctx.Redraw(); }));
    }

    /// <summary>
    /// Returns null when nothing was kept, which gives U the null slot that tells it no second undo
    /// is needed.
    /// </summary>
    private static Entity? GiuLaiBien(CommandContext ctx, IReadOnlyList<Vec2> boundary, CadHatch hatch)
    {
        // HPBOUNDRETAIN=1 giữ lại biên sau khi tô: HPBOUND=0 giữ thành region,
        // còn lại giữ thành polyline khép kín.
        if (HpboundretainCommand.ResolveEnabled(ctx.Settings) != 1) return null;
        if (boundary.Count < 3) return null;
        // HPBOUND 0 keeps a region. Any other value keeps a closed polyline on the hatch's layer,
        // level and phase.
        Entity bien = HpboundCommand.ResolveCount(ctx.Settings) == 0
            ? RegionConversion.NewRegion(boundary, hatch)
            : new CadPolyline
            {
                IsClosed = true,
                Vertices = boundary.ToList(),
                LayerId = hatch.LayerId,
                LevelId = hatch.LevelId,
                PhaseName = hatch.PhaseName,
            };

        ctx.AddWithUndo(bien, "HATCH");
        return bien;
    }

    private List<(HatchBoundaryEntry Entry, IReadOnlySet<Guid>? BoDaoBienDong)> NhomBienDeTo(CommandContext ctx)
        => NhomBienDeTo(ctx, _phien!.Boundaries);

    /// <summary>
    /// Selected source ids from every FromSelect entry are gathered so island detection can ignore
    /// the picked edges. A single entry, or HPSEPARATE 1, keeps one hatch per loop.
    /// </summary>
    private List<(HatchBoundaryEntry Entry, IReadOnlySet<Guid>? BoDaoBienDong)> NhomBienDeTo(CommandContext ctx, IReadOnlyList<HatchBoundaryEntry> nguon)
    {
        var boundaryEntries = nguon.ToList();
        var boQuet = boundaryEntries.Where(m => m.FromSelect).SelectMany(m => m.SourceIds).ToHashSet();
        IReadOnlySet<Guid>? boDaoBienDong = boQuet.Count > 0 ? boQuet : null;
        bool separate = boundaryEntries.Count < 2 || HpseparateCommand.ResolveEnabled(ctx.Settings) == 1;
        if (separate)
        {
            // Giữ mỗi biên như một vùng riêng.
            return boundaryEntries.Select(m => (m, m.FromSelect ? boDaoBienDong : null)).ToList();
        }

        // Kiểu đảo outer/ignore bỏ các vòng lồng quá sâu trước khi gộp.
        int mode = HpislanddetectionCommand.ResolveCount(ctx.Settings);
        if (boundaryEntries.Count >= 2 && mode is 1 or 2)
        {
            var doSau = HatchIslands.DoSauLong(
                boundaryEntries.Select(m => m.Loop).ToList(), out _);
            // Outer style (1) keeps loops with depth up to 2 and ignore style (2) keeps depth up
            // to 1, so deeper nested loops drop out before merging.
            int mucToiDa = mode == 2 ? 1 : 2;
            boundaryEntries = boundaryEntries.Where((_, i) => doSau[i] <= mucToiDa).ToList();
        }

        // The largest loop by absolute area becomes the outer boundary, and the rest are stitched
        // into it as holes.
        var boundaries = boundaryEntries.Select(m => m.Loop).OrderByDescending(l => Math.Abs(HatchIslands.SignedArea(l))).ToList();
        // The merged entry takes its layer from the first remaining entry in its original order,
        // not from the largest loop, and carries no seed.
        var merged = new HatchBoundaryEntry
        {
            Loop = HatchIslands.StitchHoles(boundaries[0], boundaries.Skip(1).Select(l => l.ToList()).ToList()),
            SourceIds = boundaryEntries.SelectMany(m => m.SourceIds).Distinct().ToList(),
            LayerId = boundaryEntries[0].LayerId,
            FromSelect = boundaryEntries.Any(m => m.FromSelect)
        };
        return new List<(HatchBoundaryEntry Entry, IReadOnlySet<Guid>? BoDaoBienDong)>(1) { (merged, boDaoBienDong) };
    }

    /// <summary>
    /// Island candidates are visible non-hatch entities, including those on locked layers, minus
    /// khongLamDao. A set gradient replaces the pattern name with "GRADIENT". The origin comes from
    /// _gocMauRieng first, else from ResolvePatternOrigin with the session's one-off mode.
    /// </summary>
    private CadHatch NewHatch(CommandContext ctx, IReadOnlyList<Vec2> boundary, IReadOnlySet<Guid>? khongLamDao = null)
    {
        var cand = VisibleCandidates(ctx).Where(e => khongLamDao is null || !khongLamDao.Contains(e.Id)).ToList();
        var st = ctx.Settings;
        var islandStyle = HpislanddetectionCommand.ResolveCount(ctx.Settings);
        var chuyenSac = _chuyenSac; // chuyển sắc ghi đè pattern tại đây
        var hatch = new CadHatch
        {
            Boundary = HatchIslands.BoundaryWithIslands(cand, boundary, islandStyle),
            IslandStyle = islandStyle,
            IsAnnotative = HpannotativeCommand.ResolveEnabled(st) == 1,
            Pattern = chuyenSac is null ? _pattern : "GRADIENT",
            IsGradient = chuyenSac is not null,
            GradientName = chuyenSac?.Ten ?? "GR_LINEAR",
            GradientStyle = GradientNames.StyleOf(chuyenSac?.Ten),
            GradientAngleDeg = chuyenSac?.GocDo ?? 0,
            GradientCentered = chuyenSac?.CanhGiua ?? true,
            GradientOneColor = chuyenSac?.MotMau ?? false,
            GradientColorStart = chuyenSac?.Mau1 ?? 5,
            GradientColorEnd = chuyenSac?.Mau2 ?? 2,
            GradientTint = chuyenSac?.SacDo ?? 1,
            PatternAngleDeg = HpangCommand.ResolveValue(st),
            PatternScale = HpscaleCommand.ResolveValue(st),
            PatternDouble = st.HpdoubleEnabled == 1,
            PatternSpacingMm = st.HpspaceValue,
            BackgroundColorIndex = HpbackgroundcolorCommand.ResolveCount(st),
            PatternOrigin = _gocMauRieng ?? ResolvePatternOrigin(ctx, boundary, _phien?.TransientOriginMode),
            FillOpacity = chuyenSac is null
                ? HatchDisplay.ResolveFillOpacity(st)
                : HatchDisplay.ResolveGradientOpacity(st),
            TransparencyMode = HptransparencyCommand.ResolveKind(st) switch
            {
                1 => TransparencyMode.ByLayer,
                2 => TransparencyMode.ByBlock,
                _ => TransparencyMode.Legacy
            },
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId
        };

        return hatch;
    }

    /// <summary>
    /// Mode 0 or an empty boundary uses HPORIGIN, or (0,0) if it fails to parse. Modes 1–4 use a
    /// bounding-box corner counter-clockwise from lower-left, 5 the centre, and anything else
    /// (0,0). Example: mode 5 on (0,0),(10,0),(10,4) gives (5,2).
    /// </summary>
    private static Vec2 ResolvePatternOrigin(CommandContext ctx, IReadOnlyList<Vec2> boundary, int? modeMotLan = null)
    {
        var mode = modeMotLan ?? HporiginmodeCommand.ResolveCount(ctx.Settings);
        if (mode == 0 || boundary.Count == 0)
            return HporiginCommand.TryParseOrigin(ctx.Settings.HporiginPath ?? "", out var x, out var y)
                ? new Vec2(x, y)
                : Vec2.Zero;

        var minX = boundary.Min(p => p.X);
        var maxX = boundary.Max(p => p.X);
        var minY = boundary.Min(p => p.Y);
        var maxY = boundary.Max(p => p.Y);
        return mode switch
        {
            1 => new Vec2(minX, minY),
            2 => new Vec2(maxX, minY),
            3 => new Vec2(maxX, maxY),
            4 => new Vec2(minX, maxY),
            5 => new Vec2((minX + maxX) / 2, (minY + maxY) / 2),
            _ => Vec2.Zero
        };
    }

    /// <summary>
    /// Excludes hatches and entities on hidden layers. An entity whose layer is not found counts as
    /// visible.
    /// </summary>
    private static IEnumerable<Entity> VisibleCandidates(CommandContext ctx)
        => ctx.Document.ActiveEntities.Where(e =>
        {
            if (e is CadHatch) return false;
            var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == e.LayerId);
            return layer is null || layer.IsVisible;
        });

    /// <summary>
    /// Returns the corners counter-clockwise from the minimum corner, whatever order the clicks
    /// came in. Example: a=(5,1), b=(2,4) gives (2,1),(5,1),(5,4),(2,4).
    /// </summary>
    private static List<Vec2> RectBoundary(Vec2 a, Vec2 b)
    {
        var minX = Math.Min(a.X, b.X);
        var maxX = Math.Max(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        var maxY = Math.Max(a.Y, b.Y);
        return new List<Vec2>
        {
            new(minX, minY),
            new(maxX, minY),
            new(maxX, maxY),
            new(minX, maxY)
        };
    }

    /// <summary>
    /// Lines and polylines only, open or closed. When a boundary set is active, only its members
    /// count. Locked layers are allowed here.
    /// </summary>
    private IEnumerable<Entity> UngVienBien(CommandContext ctx)
        => ctx.Document.ActiveEntities.Where(e =>
        {
            if (e is not (CadLine or CadPolyline)) return false;
            if (TapBien is not null && !TapBien.Contains(e.Id)) return false;
            var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == e.LayerId);
            return layer is null || layer.IsVisible;
        });

    /// <summary>
    /// Null means no boundary set, so every candidate passes the set filters.
    /// </summary>
    private IReadOnlySet<Guid>? TapBien => _phien?.ActiveBoundarySet;

    /// <summary>
    /// Closed polylines with at least three vertices on visible, unlocked layers. theoTap false
    /// skips the boundary-set filter.
    /// </summary>
    private IEnumerable<CadPolyline> BoundaryCandidates(CommandContext ctx, bool theoTap = true)
        => ctx.Document.ActiveEntities.OfType<CadPolyline>()
            .Where(p => p.IsClosed && p.Vertices.Count >= 3)
            .Where(p => !theoTap || TapBien is null || TapBien.Contains(p.Id))
            .Where(p =>
            {
                var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == p.LayerId);
                return layer is null || (layer.IsVisible && !layer.IsLocked);
            });

    private CadPolyline? PickBoundaryOnEdge(CommandContext ctx, Vec2 point, bool theoTap = true)
    {
        var tol = ctx.Camera.Scale * 8;
        return BoundaryCandidates(ctx, theoTap).LastOrDefault(p => p.HitTest(point, tol));
    }

    /// <summary>
    /// Smallest-area closed polyline containing the point. Because equal areas are skipped, the
    /// first of two equal-area candidates wins.
    /// </summary>
    private CadPolyline? PickEnclosing(CommandContext ctx, Vec2 point)
    {
        CadPolyline? best = null;
        var bestArea = double.MaxValue;
        foreach (var p in BoundaryCandidates(ctx))
        {
            var verts = p.HasArcs ? p.Flatten() : p.Vertices;
            if (!PointInPolygon(point, verts)) continue;
            var area = Math.Abs(HatchIslands.SignedArea(verts));
            if (area >= bestArea) continue;
            bestArea = area;
            best = p;
        }
        return best;
    }

    /// <summary>
    /// Lấy polyline kín nhỏ nhất chứa điểm. Nếu có nét cắt qua biên của nó và vùng
    /// dò theo khe hở quanh điểm nhỏ hơn, trả null để dùng vùng dò đó.
    /// </summary>
    private CadPolyline? PickEnclosingKhongBiChia(CommandContext ctx, Vec2 point)
    {
        var votGoc = PickEnclosing(ctx, point);
        if (votGoc is null) return null;
        var verts = votGoc.HasArcs ? votGoc.Flatten() : votGoc.Vertices;

        // Khung bao của biên để lọc nhanh các nét ứng viên.
        bool catVot = false;
        // Bounding box of the enclosing polyline, used only to skip candidates that cannot reach
        // it.
        double ven = double.MaxValue, ved = double.MaxValue, voa = double.MinValue, vob = double.MinValue;
        foreach (var d in verts) { ven = Math.Min(ven, d.X); ved = Math.Min(ved, d.Y); voa = Math.Max(voa, d.X); vob = Math.Max(vob, d.Y); }
        foreach (var da in UngVienBien(ctx))
        {
            if (ReferenceEquals(da, votGoc)) continue;
            // A candidate whose bounds cannot be found is not skipped and goes on to the segment
            // test.
            if (da.TryGetBounds(out var hpMin, out var hpMax)
                && (hpMax.X < ven || hpMin.X > voa || hpMax.Y < ved || hpMin.Y > vob)) continue;
            IReadOnlyList<Vec2> da1 = da switch
            {
                CadLine ln => new[] { ln.Start, ln.End },
                CadPolyline pl => pl.HasArcs ? pl.Flatten() : pl.Vertices,
                _ => Array.Empty<Vec2>()
            };
            if (da1.Count < 2) continue;
            // Compares each candidate segment with every edge, including the closing edge, and
            // stops at the first crossing.
            for (int i = 0; i + 1 < da1.Count && !catVot; i++)
            {
                for (int j = 0; j < verts.Count && !catVot; j++)
                    if (PolygonSelection.SegmentsIntersect(da1[i], da1[i + 1], verts[j], verts[(j + 1) % verts.Count]))
                        catVot = true;
            }
            if (catVot) break;
        }

        if (!catVot) return votGoc;

        // The factor just under 1 means a detected area equal to the polyline's does not count as
        // smaller. The polyline is kept unless the gap-tolerant region is strictly smaller.
        if (TryGapTolerantBoundary(ctx, point, out var vungGiao)
            && Math.Abs(HatchIslands.SignedArea(vungGiao)) < Math.Abs(HatchIslands.SignedArea(verts)) * 0.999999)
            return null;
        return votGoc;
    }

    private bool TryGapTolerantBoundary(CommandContext ctx, Vec2 point, out List<Vec2> loop)
    {
        // HPGAPTOL là ngưỡng khe hở khi dò biên; giá trị nhỏ hơn 1e-6 được nâng lên 1e-6.
        double tol = Math.Max(1e-6, ctx.Settings.HpgaptolValue);
        // Detection is limited to the boundary set when one is active, and a loop with fewer than
        // three vertices counts as failure.
        if (!BoundaryDetector.TryDetect(ctx.Document, point, tol, out loop, TapBien) || loop.Count < 3)
            return false;
        return true;
    }

    /// <summary>
    /// Even-odd ray casting: each edge crossing the horizontal line through p to its right flips
    /// the result. Example: for square (0,0),(2,0),(2,2),(0,2) and p=(1,1), only the edge at x=2
    /// lies to the right, giving inside. Points exactly on an edge may land on either side.
    /// </summary>
    private static bool PointInPolygon(Vec2 p, IReadOnlyList<Vec2> verts)
    {
        var inside = false;
        for (int i = 0, j = verts.Count - 1; i < verts.Count; j = i++)
        {
            var vi = verts[i]; var vj = verts[j];
            if ((vi.Y > p.Y) != (vj.Y > p.Y) &&
                p.X < (vj.X - vi.X) * (p.Y - vi.Y) / (vj.Y - vi.Y + double.Epsilon) + vi.X)
                inside = !inside;
        }
        return inside;
    }
}

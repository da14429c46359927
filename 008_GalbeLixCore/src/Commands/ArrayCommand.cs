/*
 * Lets the user copy entities into a rectangular grid or around a centre point. The path kind is
 * handed off to a separate chained ARRAYPATH command. The sources are the document's current
 * selection or entities clicked while picking. A Phase field drives a state machine: OnPoint,
 * OnEnter and OnText each switch on it, store the answer in a field, set the next Prompt and
 * phase, and finally call ApplyRectangular or ApplyPolar. Those static appliers check their
 * arguments again, add clones to the document and push one undo step. When ARRAYASSOCIATIVITY is
 * non-zero, the rectangular case instead swaps the sources for a single CadArray entity. Start
 * must run before any input, because it resets every field from an earlier run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ARRAY — mảng đối tượng (AutoCAD): chữ nhật, polar hoặc theo đường.
/// Pick đối tượng (hoặc dùng selection trước) → mode [R/PA/PO] → tham số → bản sao.
/// Ctor preset dùng cho ARRAYRECT (chữ nhật), ARRAYPOLAR (polar) và ARRAYPATH (theo đường).
/// </summary>
public sealed class ArrayCommand : CadCommandBase {
    /// <summary>Loại mảng có thể preset trước (ARRAYRECT/ARRAYPOLAR/ARRAYPATH).</summary>
    public enum Kind { Rectangular, Polar, Path }

    /// <summary>
    /// The command name stays ARRAY for every preset; the preset only changes the opening message
    /// and which kind of array is entered.
    /// </summary>
    public override string Name => "ARRAY";

    public override bool NhaTapChonSauKhiXong => true;

    /// <summary>Kind preset (null = hỏi R/PA/PO mỗi lần, ARRAY gốc).
    /// ARRAYPATH → Kind.Path (chain sang lệnh ARRAYPATH).</summary>
    private readonly Kind? _preset;
    /// <summary>
    /// Current step of the dialogue. Its default value is Pick, and Start sets it properly before
    /// the first prompt.
    /// </summary>
    private Phase _phase;

    /// <summary>
    /// Entities clicked during the Pick phase, each kept once. They are used only when the document
    /// has no current selection (see ResolveTargets).
    /// </summary>
    private readonly List<Entity> _picked = new();
    /// <summary>
    /// Grid size, where 0 means not yet entered. A zero keeps PreviewAt from drawing. Once parsed,
    /// each value lies in 1..MaxArrayCount.
    /// </summary>
    private int _rows;
    private int _cols;
    /// <summary>
    /// Copy (r, c) is offset by (c × colSpacing, r × rowSpacing), so row spacing moves along Y and
    /// column spacing along X.
    /// </summary>
    private double _rowSpacing;
    private double _colSpacing;

    /// <summary>
    /// Stays null until a point is clicked in the PolarCenter phase; the final polar step
    /// dereferences it.
    /// </summary>
    private Vec2? _polarCenter;
    /// <summary>Điểm chuẩn cho "Base" của polar.</summary>
    private Vec2? _polarBase;
    /// <summary>
    /// Total polar items including the original, 2..MaxArrayCount once parsed.
    /// </summary>
    private int _polarCount;

    /// <summary>Góc lấp đầy của mảng polar (độ).</summary>
    private double _polarFillAngleDeg = 360.0;

    /// <summary>Số bản sao tối đa (kể cả bản gốc) — guard treo lệnh ở mọi đường NhanVao/ApplyRectangular/ApplyPolar.</summary>
    internal const int MaxArrayCount = 32767;

    /// <summary>
    /// A null preset makes the command ask for R/PA/PO; a non-null one skips that question and goes
    /// straight to the kind it names.
    /// </summary>
    public ArrayCommand(Kind? preset = null) => _preset = preset;

    /// <summary>Selection cũ + số bản sao hợp lệ → preview lưới chữ nhật.</summary>
    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx) {
        // Chỉ preview khi đã ở phase spacing.
        if (_phase != Phase.RowSpacing && _phase != Phase.ColSpacing) return Array.Empty<Entity>();
        // Rows and cols are still 0 before they are entered, so no grid is previewed until both
        // counts are known.
        if (_rows < 1 || _cols < 1) return Array.Empty<Entity>();
        var sources = ResolveTargets(ctx);
        if (sources.Count == 0) return Array.Empty<Entity>();
        // Builds fresh clones on every call and only returns them; nothing is added to the
        // document here.
        return BuildRectangularCopies(sources, _rows, _cols, _rowSpacing, _colSpacing);
    }

    public override void Start(CommandContext ctx) {
        // Every field is reset so that picks, counts, centre or fill angle from an earlier run of
        // this instance do not carry over.
        _picked.Clear();
        _rows = _cols = 0; _rowSpacing = _colSpacing = 0;
        _polarCenter = null;
        _polarBase = null;
        _polarCount = 0;
        _polarFillAngleDeg = 360.0;

        // With an existing selection the Pick phase is skipped entirely, and that selection
        // becomes the source set because ResolveTargets prefers it.
        var hasSelection = ctx.Document.SelectedEntities().Any();
        if (!hasSelection) {
            _phase = Phase.Pick;
            Prompt = "Chọn đối tượng (Enter khi xong):";
        } else {
            if (_preset != null) EnterKind(_preset.Value, ctx);
            else PromptKind();
        }
        // The message depends only on the preset, so plain ARRAY lists the three options.
        ctx.Msg(_preset switch {
            Kind.Polar => "ARRAYPOLAR — mảng quanh một tâm",
            Kind.Path => "ARRAYPATH — mảng dọc một đường",
            Kind.Rectangular => "ARRAYRECT — mảng hàng × cột",
            _ => "ARRAY — [R] chữ nhật, [PA] theo đường, [PO] polar"
        });
    }

    private void PromptKind() {
        _phase = Phase.Mode;
        Prompt = "Kiểu mảng [R=chữ nhật/PA=theo đường/PO=polar] <R>:";
    }

    private void PromptRect() {
        _phase = Phase.Rows;
        Prompt = "Số hàng <1>:";
    }

    private void PromptPolar() {
        _phase = Phase.PolarCenter;
        Prompt = "Tâm polar hoặc [B=điểm chuẩn]:";
    }

    /// <summary>
    /// Used by both Enter and a typed fill angle, so both paths reach the same Y/N rotation
    /// question.
    /// </summary>
    private CommandResult HoiXoayBanSao() {
        _phase = Phase.PolarRotate;
        Prompt = "Xoay bản sao theo tâm? [Y=có/N=giữ hướng] <Y>:";
        return CommandResult.Continue;
    }

    /// <summary>ARRAYPATH → chain sang lệnh ARRAYPATH.</summary>
    private CommandResult EnterKind(Kind kind, CommandContext ctx) {
        switch (kind) {
            case Kind.Polar: PromptPolar(); return CommandResult.Continue;
            case Kind.Path:
                // Asks the command manager to finish this command and start ARRAYPATH. With
                // ctx.Commands null nothing is chained, but Chained is still returned.
                ctx.Commands?.CompleteAndChain("ARRAYPATH", ctx);
                return CommandResult.Chained;
            default: PromptRect(); return CommandResult.Continue;
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) {
        switch (_phase) {
            case Phase.Pick:
                // ARRAY tiếp tục nhặt — KHÔNG hủy selection đã có.
                var pickR = ctx.Camera.Scale * 8;
                var hit = Drafting.SelectionService.PickEntity(ctx.Document, point, pickR, ctx.Settings, false, false, false);
                if (hit is not null) {
                    // Marking the hit selected shows the pick. The Contains check stops a second
                    // click on the same entity from adding it twice.
                    hit.IsSelected = true;
                    if (!_picked.Contains(hit)) _picked.Add(hit);
                }
                break;
            // A click sets the centre and moves on to the count question; typed text in this phase
            // only recognises B.
            case Phase.PolarCenter:
                _polarCenter = point;
                _phase = Phase.PolarCount;
                Prompt = "Số bản sao (≥2, gồm gốc):";
                break;
            case Phase.PolarBase:
                _polarBase = point;
                // After the base point is stored, control returns to the centre question, so a
                // centre is still required.
                _phase = Phase.PolarCenter;
                Prompt = "Tâm polar hoặc [B=điểm chuẩn]:";
                break;
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx) {
        switch (_phase) {
            case Phase.Pick: {
                // Enter ends picking. With nothing picked or selected the command cancels instead
                // of asking further questions.
                var targets = ResolveTargets(ctx);
                if (targets.Count == 0) {
                    ctx.Msg("ARRAY: chưa chọn đối tượng.");
                    return CommandResult.Cancelled;
                }
                if (_preset != null) return EnterKind(_preset.Value, ctx);
                PromptKind();
                return CommandResult.Continue;
            }
            case Phase.Mode:
                // Enter at the mode question takes the default R.
                return EnterKind(Kind.Rectangular, ctx);
            case Phase.Rows:
                // Enter accepts the default of 1 row.
                _rows = 1;
                _phase = Phase.Cols;
                Prompt = "Số cột <1>:";
                ctx.Redraw();
                return CommandResult.Continue;
            case Phase.Cols:
                _cols = 1;
                _phase = Phase.RowSpacing;
                Prompt = "Khoảng cách hàng (mm):";
                ctx.Redraw();
                return CommandResult.Continue;
            case Phase.PolarFillAngle:
                // Enter = giữ góc lấp đầy mặc định 360°.
                return HoiXoayBanSao();
            // Enter at the rotate question means Y: each copy is rotated about the centre.
            case Phase.PolarRotate:
                return ApplyPolar(ctx, ResolveTargets(ctx), _polarCenter!.Value,
                    _polarCount, _polarFillAngleDeg, true, _polarBase);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx) {
        // Input is trimmed once for all phases. An empty string acts like Enter in the Mode and
        // PolarFillAngle phases.
        var t = text.Trim();
        switch (_phase) {
            case Phase.Pick:
                // Chữ gõ khi đang chọn → bỏ qua.
                return CommandResult.Continue;

            case Phase.Mode: {
                if (string.IsNullOrEmpty(t))
                    return EnterKind(Kind.Rectangular, ctx);
                // TryParseKind accepts R/RECT/RECTANGULAR, PO/POLAR and PA/PATH; anything else
                // keeps the Mode phase and shows a hint.
                if (TryParseKind(t, out var kind))
                    return EnterKind(kind, ctx);
                // "P" khớp cả PA(theo đường) lẫn PO(polar) — yêu cầu rõ hơn.
                var ambiguous = t.Equals("P", StringComparison.OrdinalIgnoreCase);
                ctx.Msg(ambiguous
                    ? "ARRAY: \"P\" chưa rõ — gõ PA (theo đường) hoặc PO (polar)."
                    : "ARRAY: gõ R (chữ nhật), PA (theo đường), hoặc PO (polar).");
                return CommandResult.Continue;
            }

            case Phase.Rows:
                // A failed parse leaves the phase unchanged so the same question is asked again.
                if (!TryParsePositiveInt(t, out _rows)) {
                    ctx.Msg("ARRAY: số hàng phải là số nguyên ≥ 1."); return CommandResult.Continue;
                }
                _phase = Phase.Cols;
                Prompt = "Số cột <1>:";
                ctx.Redraw();
                return CommandResult.Continue;

            case Phase.Cols:
                if (!TryParsePositiveInt(t, out _cols)) {
                    ctx.Msg("ARRAY: số cột phải là số nguyên ≥ 1."); return CommandResult.Continue;
                }
                // The product is computed in long so rows × cols cannot overflow int. For example,
                // 200 × 200 = 40000 exceeds 32767 and is refused. _cols is reset to 0, which also
                // stops the preview.
                if ((long)_rows * _cols > MaxArrayCount) {
                    _cols = 0;
                    ctx.Msg($"ARRAY: hàng × cột tối đa {MaxArrayCount}."); return CommandResult.Continue;
                }
                // A 1×1 grid would copy nothing, so the command cancels here rather than asking
                // again.
                if (_rows == 1 && _cols == 1) {
                    ctx.Msg("ARRAY: cần ít nhất 2 bản sao (hàng hoặc cột > 1)."); return CommandResult.Cancelled;
                }
                // With a single row the row spacing has no effect, so it is set to 0 and the
                // row-spacing question is skipped.
                if (_rows == 1) {
                    _rowSpacing = 0;
                    _phase = Phase.ColSpacing;
                    Prompt = "Khoảng cách cột (mm):";
                    ctx.Redraw();
                    return CommandResult.Continue;
                }
                _phase = Phase.RowSpacing;
                Prompt = "Khoảng cách hàng (mm):";
                ctx.Redraw();
                return CommandResult.Continue;

            case Phase.RowSpacing:
                if (!NumberInput.TryParse(t, out _rowSpacing)) {
                    ctx.Msg("ARRAY: nhập khoảng cách hàng hợp lệ."); return CommandResult.Continue;
                }
                // With a single column no column spacing is asked. For example, 3 rows × 1 col
                // with spacing 10 puts copies at Y offsets 10 and 20.
                if (_cols == 1) {
                    _colSpacing = 0;
                    return ApplyRectangular(ctx, ResolveTargets(ctx), _rows, _cols, _rowSpacing, _colSpacing);
                }
                _phase = Phase.ColSpacing;
                Prompt = "Khoảng cách cột (mm):";
                ctx.Redraw();
                return CommandResult.Continue;

            case Phase.ColSpacing:
                if (!NumberInput.TryParse(t, out _colSpacing)) {
                    ctx.Msg("ARRAY: nhập khoảng cách cột hợp lệ."); return CommandResult.Continue;
                }
                return ApplyRectangular(ctx, ResolveTargets(ctx), _rows, _cols, _rowSpacing, _colSpacing);

            case Phase.PolarCenter:
                // Any text other than B/BASE is ignored in this phase; the centre itself can only
                // be given as a clicked point.
                if (IsOption(t, "B", "BASE")) {
                    _phase = Phase.PolarBase;
                    Prompt = "Điểm chuẩn của tập chọn:";
                    return CommandResult.Continue;
                }
                return CommandResult.Continue;

            case Phase.PolarCount:
                // The count includes the original, so 2 is the smallest value that produces a
                // copy.
                if (!TryParseArrayCount(t, out _polarCount)) {
                    ctx.Msg("ARRAY: số bản sao phải là số nguyên ≥ 2."); return CommandResult.Continue;
                }
                _phase = Phase.PolarFillAngle;
                Prompt = "Góc lấp đầy (+ ngược chiều kim đồng hồ, − thuận chiều) <360>:";
                return CommandResult.Continue;

            case Phase.PolarFillAngle:
                if (string.IsNullOrEmpty(t)) {
                    _polarFillAngleDeg = 360;
                    return HoiXoayBanSao();
                }
                // Infinity and NaN are refused as well as text that fails to parse.
                if (!NumberInput.TryParse(t, out var fillDeg) || !double.IsFinite(fillDeg)) {
                    ctx.Msg("ARRAY: nhập góc lấp đầy hợp lệ (độ)."); return CommandResult.Continue;
                }
                // The magnitude must lie in (0, 360] with a 1e-9 tolerance; the sign alone chooses
                // the direction.
                if (Math.Abs(fillDeg) < 1e-9 || Math.Abs(fillDeg) > 360.0 + 1e-9) {
                    ctx.Msg("ARRAY: góc lấp đầy phải khác 0 và trong khoảng −360…360 độ."); return CommandResult.Continue;
                }
                _polarFillAngleDeg = fillDeg;
                return HoiXoayBanSao();

            case Phase.PolarRotate: {
                // An empty answer means the default Y.
                var rotateAns = text.Trim();
                if (string.IsNullOrEmpty(rotateAns) || IsOption(rotateAns, "Y", "YES"))
                    return ApplyPolar(ctx, ResolveTargets(ctx), _polarCenter!.Value, _polarCount, _polarFillAngleDeg, true, _polarBase);
                if (IsOption(rotateAns, "N", "NO"))
                    return ApplyPolar(ctx, ResolveTargets(ctx), _polarCenter!.Value, _polarCount, _polarFillAngleDeg, false, _polarBase);
                ctx.Msg("ARRAY: gõ Y (xoay bản sao theo tâm) hoặc N (giữ hướng).");
                return CommandResult.Continue;
            }
        }
        return CommandResult.Continue;
    }

    /// <summary>Parse lựa chọn mode ARRAY: R (chữ nhật) / PO (polar) / PA (theo đường), không phân biệt hoa thường.</summary>
    public static bool TryParseKind(string input, out Kind kind) {
        // kind is set to Rectangular even when parsing fails, so callers must rely on the return
        // value.
        kind = Kind.Rectangular;
        var t = (input ?? "").Trim();
        if (t.Length == 0) return false;
        if (IsOption(t, "R", "RECT", "RECTANGULAR")) { kind = Kind.Rectangular; return true; }
        if (IsOption(t, "PO", "POLAR")) { kind = Kind.Polar; return true; }
        if (IsOption(t, "PA", "PATH")) { kind = Kind.Path; return true; }
        return false;
    }

    /// <summary>
    /// Whole-word, case-insensitive equality, so a partial word such as "RE" matches no option.
    /// </summary>
    private static bool IsOption(string input, params string[] words)
        => words.Any(w => input.Equals(w, StringComparison.OrdinalIgnoreCase));

    private List<Entity> ResolveTargets(CommandContext ctx) {
        // The live document selection wins over clicked picks. Both branches return a new list, so
        // later selection changes do not alter the sources already resolved.
        var sel = ctx.Document.SelectedEntities().ToList();
        if (sel.Count > 0) return sel;
        return _picked.ToList();
    }

    private static bool TryParsePositiveInt(string text, out int value) {
        // The upper bound caps rows and cols each at MaxArrayCount; the Cols step caps their
        // product.
        if (!int.TryParse(text, out value) || value < 1 || value > MaxArrayCount) { value = 0; return false; }
        return true;
    }

    /// <summary>Số bản sao polar: count ≥ 2 (gồm bản gốc), tối đa <see cref="MaxArrayCount"/>.</summary>
    private static bool TryParseArrayCount(string text, out int value) {
        if (!int.TryParse(text, out value) || value < 2 || value > MaxArrayCount) { value = 0; return false; }
        return true;
    }

    /// <summary>
    /// Clones the whole source set once per grid cell except (0, 0), which is the original. For
    /// example, 2 rows × 3 cols gives 5 cells, so 5 × sources.Count clones.
    /// </summary>
    private static List<Entity> BuildRectangularCopies(
        IReadOnlyList<Entity> sources, int rows, int cols, double rowSpacing, double colSpacing) {
        var result = new List<Entity>();
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++) {
                if (r == 0 && c == 0) continue; // bản gốc giữ nguyên
                var offset = new Vec2(c * colSpacing, r * rowSpacing);
                var copies = Entity.CloneSet(sources);
                foreach (var e in copies) {
                    // Each clone is moved by translating every point it exposes to Transform by
                    // the cell offset.
                    e.Transform(p => p + offset);
                    result.Add(e);
                }
            }
        return result;
    }

    public static CommandResult ApplyRectangular(
        CommandContext ctx, IReadOnlyList<Entity> sources, int rows, int cols,
        double rowSpacing, double colSpacing) {

        // Being public, it checks its own arguments instead of relying on the prompt sequence
        // having done so.
        if (sources.Count == 0) { ctx.Msg("ARRAY: không có đối tượng nguồn."); return CommandResult.Cancelled; }
        if (rows < 1 || cols < 1) { ctx.Msg("ARRAY: số hàng/cột phải ≥ 1."); return CommandResult.Cancelled; }
        if (rows == 1 && cols == 1) { ctx.Msg("ARRAY: cần ít nhất 2 bản sao (hàng hoặc cột > 1)."); return CommandResult.Cancelled; }

        // Any non-zero ArrayassociativityCount switches to the associative path, which makes no
        // clones at all.
        if (ctx.Settings.ArrayassociativityCount != 0)
            return ApplyAssociativeRectangular(ctx, sources, rows, cols, rowSpacing, colSpacing);

        var created = BuildRectangularCopies(sources, rows, cols, rowSpacing, colSpacing);
        foreach (var e in created)
            ctx.Document.AddEntity(e);

        // If no copies were made, the command cancels without pushing an undo step.
        if (created.Count == 0) { ctx.Msg("ARRAY: không tạo bản sao."); return CommandResult.Cancelled; }

        // One undo step is pushed for all copies together, so a single undo removes the whole
        // array.
        PushArrayUndo(ctx, created);
        ctx.Msg($"ARRAY: {sources.Count} đối tượng → +{created.Count} bản sao ({rows}×{cols}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>ARRAY chữ nhật ARRAYASSOCIATIVITY≠0: bỏ nguồn khỏi doc,
    /// 1 <see cref="CadArray"/> giữ nguồn (undo 1 bước). Sửa lại bằng ARRAYEDIT.</summary>
    private static CommandResult ApplyAssociativeRectangular(
        CommandContext ctx, IReadOnlyList<Entity> sources, int rows, int cols,
        double rowSpacing, double colSpacing) {
        // The CadArray takes the layer and level of the first source and holds the source entities
        // themselves, not clones.
        var array = new CadArray {
            Rows = rows,
            Cols = cols,
            RowSpacing = rowSpacing,
            ColSpacing = colSpacing,
            LayerId = sources[0].LayerId,
            LevelId = sources[0].LevelId,
            SourceEntities = sources.ToList(),
        };
        // The construct is captured now so that undo and redo both act on this construct, even if
        // a different one is active later.
        var construct = ctx.Document.ActiveConstruct
            ?? throw new InvalidOperationException("Không có construct active.");
        // Construct rõ ràng + detach ghi lại cho undo/redo.
        var detachNguon = ctx.Document.RemoveEntities(sources, true);
        ctx.Document.AddEntity(array);
        // Filled only when undo runs, so that redo can reverse the detach made while removing the
        // array.
        var detachMang = ReferenceDetach.Empty;
        ctx.Undo.Push(new LambdaUndo("ARRAY",
            () => {
                // Undo order: remove the array, put the sources back, reverse their detach record,
                // then rebuild the spatial index and redraw.
                detachMang = ctx.Document.RemoveEntitiesIn(construct, new[] { (Entity)array }, false);
                ctx.Document.RestoreEntities(construct, sources);
                detachNguon.Undo();
                ctx.Document.InvalidateSpatialIndex();
                ctx.Redraw();
            },
            () => {
                // Redo mirrors undo: sources out, array back in, the array's detach record
                // reversed, then the index is rebuilt.
                ctx.Document.RemoveEntitiesIn(construct, sources, false);
                ctx.Document.RestoreEntities(construct, new[] { (Entity)array });
                detachMang.Undo();
                ctx.Document.InvalidateSpatialIndex();
                ctx.Redraw();
            }));
        // Counts every item including the originals. For example, a 2 × 3 grid of 4 sources
        // reports 24.
        var count = rows * cols * sources.Count;
        ctx.Msg($"ARRAY: {sources.Count} đối tượng → mảng liên kết {rows}×{cols} ({count} bản, ARRAYEDIT sửa lại được).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyPolar(
        CommandContext ctx, IReadOnlyList<Entity> sources, Vec2 center,
        int count, double fillAngleDeg, bool xoayBanSao = true, Vec2? diemChuan = null) {

        if (sources.Count == 0) { ctx.Msg("ARRAY: không có đối tượng nguồn."); return CommandResult.Cancelled; }
        if (count < 2) {
            ctx.Msg("ARRAY: cần ít nhất 2 bản sao (count ≥ 2)."); return CommandResult.Cancelled;
        }

        // For example, with count 4 a fill of 360 gives 90° steps and copies at 90, 180 and 270. A
        // fill of 180 gives 60° steps, putting copies at 60, 120 and 180, so the last one lands on
        // the end of the arc.
        var stepDeg = BuocGocPolarDeg(count, fillAngleDeg);

        var stepRad = stepDeg * Math.PI / 180.0;
        var created = new List<Entity>();
        // Không có điểm chuẩn BASE → lấy điểm chuẩn của đối tượng nguồn cuối.
        var anchorForRotation = diemChuan ?? DiemChuan(sources[^1]);

        // Giữ hướng = bản sao tịnh tiến theo vị trí điểm chuẩn sau khi xoay quanh tâm;
        // xoay = xoay cả bản sao quanh tâm.
        for (var i = 1; i < count; i++) {
            var angle = i * stepRad;
            // delta is how far the anchor moves when rotated by angle about the centre. For
            // example, centre (0,0), anchor (10,0) and 90° give delta (−10,10).
            var delta = center + (anchorForRotation - center).Rotate(angle) - anchorForRotation;
            var copies = Entity.CloneSet(sources);
            foreach (var e in copies) {
                // With rotation, each clone turns about the centre. Without it, only the anchor
                // shift is applied, so the clone keeps its orientation.
                if (xoayBanSao)
                    RotateCommand.RotateEntity(e, center, angle);
                else
                    e.Transform(p => p + delta);
                ctx.Document.AddEntity(e);
                created.Add(e);
            }
        }

        // This branch is reached only if CloneSet returned no entities for any step.
        if (created.Count == 0) { ctx.Msg("ARRAY: không tạo bản sao."); return CommandResult.Cancelled; }

        PushArrayUndo(ctx, created);
        ctx.Msg($"ARRAY: {sources.Count} đối tượng → +{created.Count} bản sao polar ({count}, {fillAngleDeg:0.###}°{(xoayBanSao ? "" : ", giữ hướng")}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Bước góc polar (độ): count bản sao (gồm bản gốc) dồn đều quanh tâm qua <paramref name="fillAngleDeg"/>
    /// (fillangle>0 ngược chiều kim đồng hồ, <0 thuận chiều). Vòng đủ ±360° → bước = fill/count, còn lại fill/(count−1).
    /// count &lt; 2 → 0.</summary>
    public static double BuocGocPolarDeg(int count, double fillAngleDeg) {
        // A full circle divides by count so the last copy does not land back on the original. A
        // partial arc divides by count − 1 so both ends hold an item. For example, with count 5, a
        // fill of 360 gives 72° steps and a fill of 90 gives 22.5° steps.
        if (count < 2) return 0.0;
        return Math.Abs(Math.Abs(fillAngleDeg) - 360.0) < 1e-9
            ? fillAngleDeg / count   // 360 CCW/CW: đủ vòng, k bản sao dồn đều, không trùng gốc
            : fillAngleDeg / (count - 1);
    }

    /// <summary>Điểm chuẩn của 1 entity.
    /// Circle/Ellipse/Arc → tâm; Line → điểm đầu; Polyline → đỉnh đầu; Block → điểm chèn; Text → vị trí;
    /// còn lại → tâm khung bao (hoặc gốc tọa độ).</summary>
    public static Vec2 DiemChuan(Entity e) => e switch {
        CadCircle c => c.Center,
        CadEllipse el => el.Center,
        CadLine ln => ln.Start,
        CadArc a when a.TryGetCircle(out var ctr, out _) => ctr,
        CadPolyline pl when pl.Vertices.Count > 0 => pl.Vertices[0],
        CadBlockReference br => br.Insertion,
        CadText t => t.Position,
        _ => e.TryGetBounds(out var mn, out var mx) ? (mn + mx) * 0.5 : Vec2.Zero
    };

    private static void PushArrayUndo(CommandContext ctx, List<Entity> created) {
        // The construct is resolved once here, so undo and redo act on it even if another
        // construct later becomes active.
        var construct = ctx.Document.ActiveConstruct
            ?? throw new InvalidOperationException("Không có construct active.");
        // Construct rõ ràng, detach ghi lại cho redo.
        var detachBanSao = ReferenceDetach.Empty;
        // The lambdas capture the created list and the construct. Undo removes exactly those
        // copies and keeps the detach record, which redo reverses after restoring them.
        ctx.Undo.Push(new LambdaUndo("ARRAY",
            () => { detachBanSao = ctx.Document.RemoveEntitiesIn(construct, created, false); ctx.Redraw(); },
            () => { ctx.Document.RestoreEntities(construct, created); detachBanSao.Undo(); ctx.Redraw(); }));
    }

    /// <summary>
    /// Rectangular input runs Rows → Cols → RowSpacing → ColSpacing, skipping a spacing phase when
    /// rows or cols is 1. Polar input runs PolarCenter (optionally via PolarBase) → PolarCount →
    /// PolarFillAngle → PolarRotate.
    /// </summary>
    private enum Phase {
        Pick,            // chọn đối tượng
        Mode,            // chọn Kind R/PA/PO (chỉ khi ARRAY gọi thuần, không preset)
        Rows, Cols, RowSpacing, ColSpacing,
        PolarCenter, PolarBase, PolarCount, PolarFillAngle, PolarRotate
    }
}

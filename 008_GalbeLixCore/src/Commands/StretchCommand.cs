/*
 * Runs the STRETCH command: it gathers entities from a preselection or from repeated crossing,
 * window, ALL, L or P selection rounds, then asks for a base point and a destination, or for a
 * typed displacement vector. Vertices inside crossing windows are dragged, and entities chosen as
 * whole sets are translated rigidly. Each selection round is stored in a history list, and the
 * window list, rigid set and target list are rebuilt from that history after every round or undo.
 * PreviewAt uses the same split on clones to draw a ghost. ApplyStretchChonTron is the shared path
 * that mutates geometry, syncs hosted dimensions and records a single undo group.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// STRETCH — kéo các đỉnh nằm trong khung cắt ngang; đối tượng nằm trọn trong khung bao trọn được dời nguyên.
/// </summary>
public sealed class StretchCommand : CadCommandBase
{
    /// <summary>
    /// Normal flow is CrossingCorner1, CrossingCorner2, then SelectMore looping back to
    /// CrossingCorner2 until Enter, then BasePoint, then Displacement (pick a destination) or
    /// AskDisplacement (pick the vector itself).
    /// </summary>
    private enum Phase
    { CrossingCorner1, CrossingCorner2, SelectMore, BasePoint, Displacement, AskDisplacement }

    private Phase _phase;
    private Vec2? _corner1;
    private Vec2? _corner2;
    private Vec2? _base;
    /// <summary>
    /// True only when a preselection exists and no usable previous selection rectangle was found;
    /// the stretch then runs with no windows and no rigid set.
    /// </summary>
    private bool _usePreselect;
    /// <summary>
    /// First corner of the window currently being drawn; null whenever no window is half-finished.
    /// </summary>
    private Vec2? _khungDangQuay;
    /// <summary>
    /// When true, the next window is a fully-contained selection whose entities move rigidly
    /// instead of being stretched; VeBuocChon resets it after every round.
    /// </summary>
    private bool _khungBaoTron;
    /// <summary>
    /// Every entity the stretch touches: the rigid set first, then the entities hit by windows,
    /// with no duplicates.
    /// </summary>
    private readonly List<Entity>       _targets   = new();
    /// <summary>Các khung cắt ngang đã chỉ.</summary>
    private readonly List<(Vec2 min, Vec2 max)> _windows = new();
    /// <summary>Đối tượng nằm trọn trong khung bao trọn hoặc lấy bằng ALL/L/P — được dời nguyên theo delta.</summary>
    private readonly List<Entity>       _doiTron   = new();
    /// <summary>Mỗi lượt chọn: một khung cắt ngang hoặc một tập đối tượng dời nguyên.</summary>
    private readonly List<((Vec2 min, Vec2 max)? window, List<Entity>? tron)> _lichSuChon = new();
    private const string PromptChonDau = "Quây khung cắt ngang qua phần cần kéo — chỉ góc thứ nhất:";
    private const string PromptChonThem = "Quây thêm khung cắt ngang, hoặc Enter khi xong:";

    public override bool NhaTapChonSauKhiXong => true;

    public override string Name => "STRETCH";
    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // A ghost is drawn only once a base point exists and the cursor is tracking the
        // destination.
        if (_phase != Phase.Displacement || _base is not { } o) return Array.Empty<Entity>();
        if (!_usePreselect && _windows.Count == 0 && _doiTron.Count == 0)
            return Array.Empty<Entity>();
        Vec2 delta = cursor - o;
        // Same 0.001 threshold that ApplyStretchChonTron rejects, so the preview never shows a
        // move that would be refused.
        if (delta.Length < 0.001) return Array.Empty<Entity>();
        // Clones keep document entities untouched, and ghost[i] corresponds to _targets[i], which
        // is what the index-based loop below relies on.
        var ghost = _targets.Select(e => e.CloneEntity()).ToList();
        if (_usePreselect)
        {
            ModifyGeometry.StretchEntitiesPreselect(ghost, delta);
            return ghost;
        }
        var chiKeo = new List<Entity>();
        for (int i = 0; i < _targets.Count; i++)
        {
            // Rigid entities are translated whole; the rest are collected so only their vertices
            // inside the windows are dragged.
            if (_doiTron.Contains(_targets[i]))
                ghost[i].Transform(p => p + delta);
            else
                chiKeo.Add(ghost[i]);
        }
        MstretchCommand.StretchAcrossWindows(chiKeo, _windows, delta);
        return ghost;
    }
    public override void Start(CommandContext ctx)
    {
        // Clears all state left from any earlier run before deciding between preselect and
        // interactive selection.
        _corner1 = _corner2 = _base = _khungDangQuay = null;
        _khungBaoTron = false;
        _targets.Clear();
        _windows.Clear();
        _doiTron.Clear();
        _lichSuChon.Clear();

        _usePreselect = ctx.Document.SelectedEntities().Any();
        if (_usePreselect)
        {
            // Khung cửa sổ của lần chọn trước được dùng làm khung kéo.
            if (ctx.Document.LastSelectionRect is { } rect && !rect.Item3)
            {
                _corner1 = rect.Item1;
                _corner2 = rect.Item2;
                _windows.Add((rect.Item1, rect.Item2));
                _usePreselect = false;
            }
            // Preselected entities on hidden or locked layers are dropped here; if none remain,
            // the command stops before asking for a base point.
            _targets.AddRange(CollectEditable(ctx, ctx.Document.SelectedEntities()));

            if (_targets.Count == 0)
            {
                ctx.Msg("STRETCH: không có đối tượng hợp lệ trong chọn.");
                return;
            }
            // With a preselection, the window-selection phases are skipped and the command goes
            // straight to the base point.
            PromptBase();
            ctx.Msg(_usePreselect
                ? $"STRETCH — preselect {_targets.Count} đối tượng"
                : $"STRETCH — preselect {_targets.Count} đối tượng (khung crossing, chỉ đỉnh trong khung bị kéo)");
            return;
        }

        _phase = Phase.CrossingCorner1;
        Prompt = PromptChonDau;
        ctx.Msg("STRETCH — crossing window, điểm trong vùng bị kéo");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.CrossingCorner1:
            case Phase.SelectMore:
                _corner1 ??= point;
                // Records the first corner of this window and starts the rubber band from it.
                _khungDangQuay = point;
                RubberBandFrom = point;
                _phase = Phase.CrossingCorner2;
                Prompt = _khungBaoTron
                    ? "Chỉ góc đối diện (khung bao trọn):"
                    : "Chỉ góc đối diện (crossing):";
                return CommandResult.Continue;

            case Phase.CrossingCorner2:
                if (_khungDangQuay is not { } a) return CommandResult.Cancelled;
                _corner2 ??= point;
                // The two clicked corners are ordered into a min/max pair, so the window may be
                // dragged in any direction.
                var min = ModifyGeometry.RectMin(a, point);
                var max = ModifyGeometry.RectMax(a, point);
                // Target count before this round, used to report how many entities the round
                // added.
                int truocKhi = _targets.Count;

                if (_khungBaoTron)
                {
                    // Window mode fixes its rigid set at click time: only editable active entities
                    // fully inside the rectangle are kept.
                    var inside = CollectEditable(ctx, ctx.Document.ActiveEntities)
                        .Where(e => e.ContainedInRect(min, max)).ToList();
                    _lichSuChon.Add((null, inside));
                }
                else
                {
                    // Crossing mode stores only the rectangle; the entities it hits are recomputed
                    // in DungLaiTapChon.
                    _lichSuChon.Add(((min, max), null));
                }
                DungLaiTapChon(ctx);
                BaoTimDuoc(ctx, _targets.Count - truocKhi);
                VeBuocChon();
                return CommandResult.Continue;

            case Phase.BasePoint:
                _base = point;
                RubberBandFrom = point;
                _phase = Phase.Displacement;
                Prompt = "Chỉ điểm đích (Enter = lấy chính điểm gốc làm vector dịch chuyển):";
                return CommandResult.Continue;

            case Phase.AskDisplacement:
                // In AskDisplacement the picked point is taken directly as the vector, not as a
                // destination.
                return ApplyDelta(ctx, point);

            case Phase.Displacement:
                if (_base is not { } origin) return CommandResult.Cancelled;
                // Displacement is destination minus base, e.g. base (2,3) and pick (7,3) gives
                // delta (5,0).
                return ApplyDelta(ctx, point - origin);
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// E.g. a first round finding 3 prints "3 found"; a second round adding 2 prints "2 found, 5
    /// total". A round adding nothing to an empty set prints "0 found".
    /// </summary>
    private void BaoTimDuoc(CommandContext ctx, int them)
        => ctx.Msg(them == _targets.Count
            ? $"{them} found"
            : $"{them} found, {_targets.Count} total");

    private void VeBuocChon()
    {
        _khungDangQuay = null;
        _khungBaoTron = false;
        RubberBandFrom = null;
        // Returns to CrossingCorner1 while the history is empty; otherwise SelectMore, where Enter
        // ends selection.
        _phase = _lichSuChon.Count == 0 ? Phase.CrossingCorner1 : Phase.SelectMore;
        Prompt = _lichSuChon.Count == 0 ? PromptChonDau : PromptChonThem;
    }

    /// <summary>Dựng lại <see cref="_windows"/>/<see cref="_doiTron"/>/<see cref="_targets"/> từ lịch sử chọn.</summary>
    private void DungLaiTapChon(CommandContext ctx)
    {
        // Rebuilt from scratch each time so that undoing a round removes exactly its contribution.
        _windows.Clear();
        _doiTron.Clear();
        _targets.Clear();
        // The same entity picked in several rigid rounds is kept only once.
        foreach (var (window, tron) in _lichSuChon)
        {
            if (window is { } w)
                _windows.Add(w);
            if (tron is not null)
                foreach (var ent in tron)
                    if (!_doiTron.Contains(ent)) _doiTron.Add(ent);
        }
        _targets.AddRange(_doiTron);
        // With no crossing windows, the targets are just the rigid set.
        if (_windows.Count == 0) return;
        // Lines, polylines, dimensions, circles and arcs qualify by crossing any window; every
        // other type must lie fully inside one window.
        foreach (var ent in CollectEditable(ctx, ctx.Document.ActiveEntities))
            if (!_targets.Contains(ent) && _windows.Any(w =>
                    ent is CadLine or CadPolyline or CadDimension or CadCircle or CadArc
                        ? ent.IntersectsRect(w.min, w.max)
                        : ent.ContainedInRect(w.min, w.max)))
                _targets.Add(ent);
    }

    private void PromptBase()
    {
        _phase = Phase.BasePoint;
        Prompt = "Chỉ điểm gốc hoặc [D=vector dịch chuyển]:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input behaves exactly like Enter.
        string t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);

        // D is accepted only at the base point prompt and switches to entering a vector.
        if (_phase == Phase.BasePoint && t.Equals("D", StringComparison.OrdinalIgnoreCase))
            return HoiVector();

        if (_phase is Phase.CrossingCorner1 or Phase.CrossingCorner2 or Phase.SelectMore)
        {
            var u = t.ToUpperInvariant();
            if ((u is "C" or "CROSSING") || (u is "W" or "WINDOW"))
            {
                // C or W switches the mode for the next window and discards a half-drawn one.
                VeBuocChon();   // góc đã chỉ dở trước đó bỏ đi như chưa vẽ
                _khungBaoTron = u is "W" or "WINDOW";
                ctx.Msg(_khungBaoTron ? "STRETCH: khung bao trọn — chỉ hai góc." : "STRETCH: khung cắt ngang — chỉ hai góc.");
                return CommandResult.Continue;
            }
            if (u is "U" or "UNDO")
            {
                // During the second corner, undo drops only the pending first corner; otherwise it
                // removes the last completed round and rebuilds the sets.
                if (_phase == Phase.CrossingCorner2)
                {
                    VeBuocChon();
                    ctx.Msg("STRETCH: bỏ góc vừa chỉ.");
                }
                else if (_lichSuChon.Count == 0)
                    ctx.Msg("STRETCH: chưa có khung hay lượt chọn nào để bỏ.");
                else
                {
                    _lichSuChon.RemoveAt(_lichSuChon.Count - 1);
                    DungLaiTapChon(ctx);
                    ctx.Msg($"STRETCH: bỏ lượt chọn vừa rồi, còn {_targets.Count} đối tượng.");
                    VeBuocChon();
                    ctx.Redraw();
                }
                return CommandResult.Continue;
            }
            // ALL/L/P cộng thêm một lượt chọn đối tượng dời nguyên.
            if (_phase != Phase.CrossingCorner2 && (u is "ALL" or "L" or "LAST" or "P" or "PREVIOUS"))
            {
                // Layer ids must be unique, since ToDictionary throws on a duplicate key.
                var layers = ctx.Document.Layers.ToDictionary(l => l.Id);
                var actives = CollectEditable(ctx, ctx.Document.ActiveEntities)
                    .Where(e => SelectAllCommand.IsSelectable(e, layers)).ToList();
                var truocIds = ctx.Document.PreviousSelectionIds.ToHashSet();
                // ALL takes every selectable editable entity, L takes the last one in that list,
                // and P keeps those whose ids were in the previous selection.
                List<Entity> set = u switch
                {
                    "ALL" => actives,
                    "L" or "LAST" => actives.Count == 0 ? [] : [actives[^1]],
                    _ => actives.Where(e => truocIds.Contains(e.Id)).ToList()
                };
                // An empty result adds no round, so undo history is unaffected.
                if (set.Count == 0)
                {
                    ctx.Msg(u is "P" or "PREVIOUS"
                        ? "STRETCH: chưa có tập chọn trước để dùng lại (P)."
                        : "0 found");
                    return CommandResult.Continue;
                }
                int truocKhi = _targets.Count;
                _lichSuChon.Add((null, set));
                DungLaiTapChon(ctx);
                BaoTimDuoc(ctx, _targets.Count - truocKhi);
                VeBuocChon();
                return CommandResult.Continue;
            }
        }
        return base.OnText(text, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.SelectMore:
                // Ending selection with nothing gathered cancels the command.
                if (_targets.Count == 0)
                {
                    ctx.Msg("Không có đối tượng trong vùng crossing.");
                    return CommandResult.Cancelled;
                }
                // Phase.BasePoint chỉ là pha hỏi điểm gốc — điểm gốc cũ không được giữ lại.
                _base = null;
                PromptBase();
                return CommandResult.Continue;

            // Enter abandons the half-drawn window and keeps the earlier rounds.
            case Phase.CrossingCorner2:
                VeBuocChon();
                return CommandResult.Continue;

            case Phase.BasePoint:
                return HoiVector();

            case Phase.AskDisplacement:
                // Enter at the vector prompt accepts the default 0,0 and completes without
                // changing anything.
                ctx.Msg("STRETCH: vector dịch chuyển 0,0 — không có gì thay đổi.");
                return CommandResult.Completed;

            case Phase.Displacement:
                // Enter at the destination prompt uses the base point itself as the vector, e.g.
                // base (10,5) gives delta (10,5).
                return _base is { } origin ? ApplyDelta(ctx, origin) : CommandResult.Cancelled;
        }
        // Enter while no window has been started cancels the command.
        return CommandResult.Cancelled;
    }

    /// <summary>Chuyển sang bước hỏi vector dịch chuyển — mặc định <c>&lt;0,0&gt;</c>.</summary>
    private CommandResult HoiVector()
    {
        _phase = Phase.AskDisplacement;
        Prompt = "Vector dịch chuyển <0,0>:";
        return CommandResult.Continue;
    }

    private CommandResult ApplyDelta(CommandContext ctx, Vec2 delta)
    {
        if (_usePreselect)
            return ApplyStretch(ctx, _targets, cornerA: null, cornerB: null, delta: delta);

        // Without windows or a rigid set there is nothing to stretch outside preselect mode.
        if (_windows.Count == 0 && _doiTron.Count == 0) return CommandResult.Cancelled;
        return ApplyStretchChonTron(ctx, _targets, _windows, delta, _doiTron);
    }

    /// <summary>
    /// If either corner is missing the window list is null, so the stretch falls back to preselect
    /// behaviour.
    /// </summary>
    public static CommandResult ApplyStretch(CommandContext ctx, IReadOnlyList<Entity> targets,
        Vec2? cornerA, Vec2? cornerB, Vec2 delta)
        => ApplyStretch(ctx, targets,
            cornerA is not { } a || cornerB is not { } b
                ? null
                : [(ModifyGeometry.RectMin(a, b), ModifyGeometry.RectMax(a, b))],
            delta);

    /// <summary>
    /// Wraps the general routine with no rigid set, so every target is handled by windows or by
    /// preselect stretching.
    /// </summary>
    public static CommandResult ApplyStretch(CommandContext ctx, IReadOnlyList<Entity> targets,
        IReadOnlyList<(Vec2 min, Vec2 max)>? windows, Vec2 delta)
        => ApplyStretchChonTron(ctx, targets, windows, delta, doiTron: null);

    /// <summary>
    /// Kéo đỉnh trong các khung <paramref name="windows"/>; đối tượng trong <paramref name="doiTron"/> được dời nguyên
    /// theo delta. Không có khung và không có đối tượng dời nguyên thì kéo kiểu preselect.
    /// </summary>
    public static CommandResult ApplyStretchChonTron(CommandContext ctx, IReadOnlyList<Entity> targets,
        IReadOnlyList<(Vec2 min, Vec2 max)>? windows, Vec2 delta,
        IReadOnlyList<Entity>? doiTron)
    {
        if (targets.Count == 0)
        {
            ctx.Msg("STRETCH: không có đối tượng.");
            return CommandResult.Cancelled;
        }
        // Moves shorter than 0.001 are refused before any geometry changes.
        if (delta.Length < 0.001)
        {
            ctx.Msg("Độ dịch chuyển quá nhỏ.");
            return CommandResult.Cancelled;
        }

        // Ghi lại kích thước gắn với đối tượng trước khi dịch.
        var hostings = HostedDimensionSync.Capture(targets);
        var dims = HostedDimensionSync.HostedLinear(ctx.Document, hostings);
        var before     = targets.Select(e => e.CloneEntity()).ToList();
        var beforeDims = dims.Select(d => d.CloneEntity()).ToList();

        // Rigid entities are left out of the vertex stretch so they are not moved twice.
        var chiKeo = doiTron is { Count: > 0 }
            ? targets.Where(e => !doiTron.Contains(e)).ToList()
            : (IReadOnlyList<Entity>)targets;
        // The count comes from the window stretch when windows exist; it is 0 when only a rigid
        // set exists, and it comes from a preselect stretch of all targets when neither exists.
        int KEO_BASIC_targets = windows is { Count: > 0 }
            ? MstretchCommand.StretchAcrossWindows(chiKeo, windows, delta)
            : doiTron is { Count: > 0 }
                ? 0
                : ModifyGeometry.StretchEntitiesPreselect(targets, delta);

        // Each rigid entity counts as one moved item.
        foreach (var e in doiTron ?? [])
        {
            e.Transform(p => p + delta);
            KEO_BASIC_targets++;
        }
        {
            if (KEO_BASIC_targets == 0)
            {
                ctx.Msg("Không có điểm/đối tượng nào bị kéo.");
                return CommandResult.Cancelled;
            }

            // Hosted dimensions are synced before the after-copies are taken, so redo restores
            // them already updated.
            HostedDimensionSync.AfterChange(ctx.Document, hostings);

            // The stretch and any hatch regeneration share one undo group; EndGroup sits in
            // finally so the group is closed even if a push throws.
            ctx.Undo.BeginGroup();
            try
            {
                var after = targets.Select(e => e.CloneEntity()).ToList();
                var afterDims = dims.Select(d => d.CloneEntity()).ToList();
                ctx.Undo.Push(new LambdaUndo("STRETCH",
                    undo: () => { EntityGeometry.CopyAll(before, targets); EntityGeometry.CopyAll(beforeDims, dims); ctx.Redraw(); },
                    redo: () => { EntityGeometry.CopyAll(after, targets); EntityGeometry.CopyAll(afterDims, dims); ctx.Redraw(); }));
                // Hatches associated with the moved entities' ids are regenerated, and their
                // change is pushed only when it is not empty.
                var regen = HatchAssociation.Take(ctx.Document, targets.Select(e => e.Id).ToHashSet(), ctx.Msg,
                    ctx.Settings.HpgaptolValue);
                if (!regen.IsEmpty) ctx.Undo.Push(regen);
            }
            finally { ctx.Undo.EndGroup("STRETCH"); }

            ctx.Msg($"STRETCH: {KEO_BASIC_targets}.");
            ctx.Redraw();
            return CommandResult.Completed;
        }
    }

    /// <summary>
    /// Skips entities whose layer is hidden or locked; entities whose layer id matches no layer are
    /// kept. The sequence is lazy and re-reads the layers on every enumeration.
    /// </summary>
    private static IEnumerable<Entity> CollectEditable(CommandContext ctx, IEnumerable<Entity> source)
    {
        foreach (var ent in source)
        {
            var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
            if (layer != null && (!layer.IsVisible || layer.IsLocked)) continue;
            yield return ent;
        }
    }
}

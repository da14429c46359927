/*
 * Implements three Express Tools style editing commands as phase-driven state machines on
 * CadCommandBase. Each command keeps a private Phase enum that OnPoint, OnText and OnEnter switch
 * on, advancing one prompt at a time and returning Continue until the work is done or cancelled.
 * MOCORO keeps one target list and applies move, copy, rotate or scale to it repeatedly through
 * ExpressToolSupport, pushing one undo entry per operation. MSTRETCH collects normalised crossing
 * windows, then a base point and a destination, and stretches vertices lying in any window in one
 * undoable step. XDATA writes string values into the static ExpressXDataStore, keyed by entity id
 * and application name, with an undo entry that restores the earlier value.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

// MOCORO & MSTRETCH & XDATA — Express Tools style editing commands:
//   * MOCORO — Move/Copy/Rotate/Scale across a kept selection in ONE command.
//   * MSTRETCH — Stretch with several crossing windows.
//   * XDATA — string extended data held in an in-memory store.

// ------------------------------------------------------------- MOCORO

/// <summary>
/// MOCORO — "MOve/COpy/ROtate": pick a kept selection once, then run move / copy / rotate / scale operations
/// back-to-back from one prompt until Enter — no re-picking and no re-running between operations.
/// </summary>
public sealed class MocoroCommand : CadCommandBase
{
    /// <summary>
    /// Select and BasePoint come first (BasePoint again after B); Keyword is the hub every
    /// operation returns to, and MoveTo, CopyTo, RotateBy and ScaleBy each wait for one point or
    /// number.
    /// </summary>
    private enum Phase { Select, BasePoint, Keyword, MoveTo, CopyTo, RotateBy, ScaleBy }

    private Phase _phase = Phase.Select;
    /// <summary>
    /// Pivot for rotate and scale, and origin of move and copy displacements.
    /// </summary>
    private Vec2 _base;
    /// <summary>
    /// The kept selection: every operation acts on this same list, and copies made by C are never
    /// added to it, so later operations still transform the originals.
    /// </summary>
    private readonly List<Entity> _targets = new();
    /// <summary>
    /// Counts operations actually carried out; reported when the command ends.
    /// </summary>
    private int _applied;

    /// <summary>Keyword → operation letter.</summary>
    private static readonly (string Word, char Letter)[] OperationKeywords =
    {
        ("MOVE", 'M'), ("COPY", 'C'), ("ROTATE", 'R'), ("SCALE", 'S'), ("BASE", 'B'), ("EXIT", 'X')
    };

    public override string Name => "MOCORO";

    public override void Start(CommandContext ctx)
    {
        // Resets all per-run state so a reused instance starts clean.
        _targets.Clear();
        _base = Vec2.Zero;
        _applied = 0;
        RubberBandFrom = null;

        // Preselection is filtered through CollectEditable; if anything survives, the Select phase
        // is skipped entirely.
        var preselected = ExpressToolSupport.CollectEditable(ctx.Document, ctx.Document.SelectedEntities());
        if (preselected.Count > 0)
        {
            _targets.AddRange(preselected);
            _phase = Phase.BasePoint;
            Prompt = "Chỉ điểm gốc:";
            ctx.Msg($"MOCORO — {_targets.Count} đối tượng đã chọn trước; chỉ điểm gốc.");
        }
        else
        {
            _phase = Phase.Select;
            Prompt = "Chọn đối tượng (Enter khi xong):";
            ctx.Msg("MOCORO — move/copy/rotate/scale trong một lệnh");
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Select:
                return PickTarget(point, ctx);

            case Phase.BasePoint:
                // The base point opens the keyword hub and anchors the rubber band.
                _base = point;
                RubberBandFrom = point;
                _phase = Phase.Keyword;
                PromptKeyword();
                ctx.Msg("MOCORO: điểm gốc " + ExpressToolSupport.FormatPoint(point));
                return CommandResult.Continue;

            case Phase.MoveTo:
                // Displacement is destination minus base, e.g. base (1,1) and point (4,5) give
                // delta (3,4).
                ApplyMove(ctx, point - _base);
                _base = point;                       // continue from where we dropped it
                RubberBandFrom = point;
                return BackToKeyword();

            case Phase.CopyTo:
                ApplyCopy(ctx, point - _base);
                return BackToKeyword();              // base stays put so further copies fan out

            case Phase.RotateBy:
                // The angle is the absolute direction from base to point measured from +X, not a
                // relative turn; a point straight above the base gives π/2, i.e. 90°.
                ApplyRotate(ctx, Math.Atan2(point.Y - _base.Y, point.X - _base.X));
                return BackToKeyword();

            case Phase.ScaleBy:
                // The distance becomes the factor, so base (0,0) and point (3,4) scale by 5;
                // ApplyScale decides whether to return to the hub.
                return ApplyScale(ctx, Vec2.Distance(_base, point));

            // Covers the Keyword phase too, so clicks at the hub are ignored.
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank text is ignored in every phase; text during Select, BasePoint, MoveTo and CopyTo
        // also falls through to Continue below.
        if (input.Length == 0) { return CommandResult.Continue; }
        switch (_phase)
        {
            case Phase.Keyword:
                return HandleKeyword(input, ctx);

            case Phase.RotateBy:
                {
                    // Typed angles are degrees, converted to radians; an unparsable entry leaves
                    // the phase unchanged so the user can retype.
                    if (!NumberInput.TryParse(input, out var deg))
                    {
                        ctx.Msg("MOCORO: góc không hợp lệ (nhập số độ).");
                        return CommandResult.Continue;
                    }
                    ApplyRotate(ctx, deg * Math.PI / 180.0);
                    return BackToKeyword();
                }

            case Phase.ScaleBy:
                if (!NumberInput.TryParse(input, out var factor))
                {
                    ctx.Msg("MOCORO: hệ số không hợp lệ.");
                    return CommandResult.Continue;
                }
                // Returns ApplyScale's result, so a rejected factor keeps the ScaleBy phase for
                // another try.
                return ApplyScale(ctx, factor);
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Select:
                // Enter with no targets cancels; otherwise the selection is frozen and the base
                // point is requested.
                if (_targets.Count == 0) { ctx.Msg("MOCORO: chưa chọn đối tượng nào."); return CommandResult.Cancelled; }
                _phase = Phase.BasePoint;
                Prompt = "Chỉ điểm gốc:";
                return CommandResult.Continue;

            case Phase.BasePoint:
                // Enter without a base point cancels the command, also when BasePoint was reached
                // through B.
                ctx.Msg("MOCORO: cần điểm gốc.");
                return CommandResult.Cancelled;

            case Phase.Keyword:
                // Enter at the hub ends normally, the same as X.
                ctx.Msg($"MOCORO: kết thúc — đã thực hiện {_applied} phép biến đổi.");
                return CommandResult.Completed;

            default:
                // Enter inside an operation phase abandons only that operation and returns to the
                // hub without applying anything.
                ctx.Msg("MOCORO: bỏ qua phép này.");
                return BackToKeyword();
        }
    }

    private CommandResult PickTarget(Vec2 point, CommandContext ctx)
    {
        var hit = ExpressToolSupport.Pick(ctx, point);
        if (hit is null) { return CommandResult.Continue; }
        // Entities on locked or off layers are rejected before the duplicate check.
        if (!ExpressToolSupport.IsEditable(ctx.Document, hit)) { ctx.Msg("MOCORO: đối tượng nằm trên layer khoá/tắt."); return CommandResult.Continue; }
        // Duplicates are detected by Id, so clicking a kept entity again does not add it twice.
        if (_targets.Any(e => e.Id == hit.Id)) { ctx.Msg("MOCORO: đối tượng đã chọn."); return CommandResult.Continue; }
        // Marks the entity for display; the Redraw below shows the highlight.
        hit.IsSelected = true;
        _targets.Add(hit);
        Prompt = $"Đã chọn {_targets.Count} — chọn thêm hoặc Enter:";
        ctx.Redraw();
        return CommandResult.Continue;
    }

    private CommandResult HandleKeyword(string input, CommandContext ctx)
    {
        // An unrecognised entry keeps the hub phase and reprints the allowed letters.
        if (!TryParseOperation(input, out var op, out var argument))
        {
            ctx.Msg("MOCORO: gõ M (move), C (copy), R (rotate), S (scale), B (base point) hoặc X (thoát).");
            return CommandResult.Continue;
        }

        switch (op)
        {
            case 'M':
                _phase = Phase.MoveTo;
                Prompt = "Move — chỉ điểm đích:";
                return CommandResult.Continue;

            case 'C':
                _phase = Phase.CopyTo;
                Prompt = "Copy — chỉ điểm đích:";
                return CommandResult.Continue;

            case 'R':
                // An inline angle such as "R45" (argument "45") rotates by 45° at once; without a
                // number the RotateBy phase waits for a point or typed angle.
                if (NumberInput.TryParse(argument, out var deg))
                {
                    ApplyRotate(ctx, deg * Math.PI / 180.0);
                    return BackToKeyword();
                }
                _phase = Phase.RotateBy;
                Prompt = "Rotate — chỉ điểm (hoặc gõ R45 ở bước trước để nhập góc):";
                return CommandResult.Continue;

            case 'S':
                // "S2" scales by 2 immediately; "S0" is refused by ApplyScale and the phase stays
                // at Keyword.
                if (NumberInput.TryParse(argument, out var factor))
                {
                    return ApplyScale(ctx, factor);
                }
                _phase = Phase.ScaleBy;
                Prompt = "Scale — chỉ điểm (khoảng cách = hệ số) hoặc gõ S2 ở bước trước:";
                return CommandResult.Continue;

            case 'B':
                // Only the phase changes here; the old base stays in _base until the next point
                // replaces it.
                _phase = Phase.BasePoint;
                Prompt = "Chỉ điểm gốc mới:";
                return CommandResult.Continue;

            default:
                // TryParseOperation only succeeds for M, C, R, S, B and X, so only X reaches this
                // branch.
                ctx.Msg($"MOCORO: kết thúc — đã thực hiện {_applied} phép biến đổi.");
                return CommandResult.Completed;
        }
    }

    private CommandResult BackToKeyword()
    {
        // Shared exit for every finished or skipped operation.
        _phase = Phase.Keyword;
        PromptKeyword();
        return CommandResult.Continue;
    }

    private void PromptKeyword()
        => Prompt = "Chọn phép [M/C/R/S/B/X] — kèm số như R45 hoặc S2:";

    // ------------------------------------------------------------- actions

    private void ApplyMove(CommandContext ctx, Vec2 delta)
    {
        // Moves go through MutateWithUndo with the target list, one undo entry per move; OnPoint
        // then moves the base along with the entities.
        ExpressToolSupport.MutateWithUndo(ctx, _targets,
            () => ExpressToolSupport.MoveEntities(_targets, delta), "MOCORO Move");
        _applied++;
        ctx.Msg($"MOCORO Move: dX={delta.X:0.###}  dY={delta.Y:0.###} cho {_targets.Count} đối tượng.");
    }

    private void ApplyCopy(CommandContext ctx, Vec2 delta)
    {
        // Copy does not use MutateWithUndo: CopyEntities adds new entities and pushes its own undo
        // entry.
        var copies = CopyEntities(ctx, _targets, delta);
        _applied++;
        ctx.Msg($"MOCORO Copy: {copies.Count} bản sao (dX={delta.X:0.###}  dY={delta.Y:0.###}).");
    }

    private void ApplyRotate(CommandContext ctx, double radians)
    {
        // Rotation pivots on _base; radians come from Atan2 or from converted degrees.
        ExpressToolSupport.MutateWithUndo(ctx, _targets,
            () => ExpressToolSupport.RotateEntities(_targets, _base, radians), "MOCORO Rotate");
        _applied++;
        ctx.Msg($"MOCORO Rotate: {radians * 180.0 / Math.PI:0.###}° quanh {ExpressToolSupport.FormatPoint(_base)}.");
    }

    private CommandResult ApplyScale(CommandContext ctx, double factor)
    {
        // Any factor at or below 0.001, including zero and negatives, is refused with Continue and
        // no phase change, so the user can try again.
        if (factor <= 0.001)
        {
            ctx.Msg("MOCORO Scale: hệ số phải > 0.");
            return CommandResult.Continue;
        }
        ExpressToolSupport.MutateWithUndo(ctx, _targets,
            () => ExpressToolSupport.ScaleEntities(_targets, _base, factor), "MOCORO Scale");
        _applied++;
        ctx.Msg($"MOCORO Scale: ×{factor:0.####} quanh {ExpressToolSupport.FormatPoint(_base)}.");
        return BackToKeyword();
    }

    /// <summary>
    /// Decodes a user operation into an operation letter plus any inline number. Handles both
    /// full keywords (M / MOVE) and value-coupled forms (R45 / S2 / B).
    /// </summary>
    public static bool TryParseOperation(string input, out char op, out string argument)
    {
        // Outputs are defined even on failure.
        op = '\0';
        argument = "";
        var s = input.Trim();
        // Blank input fails.
        if (s.Length == 0) { return false; }

        // Full keywords win over bare letters.
        foreach (var (word, letter) in OperationKeywords)
        {
            // Exact keyword, e.g. "rotate" gives 'R' with an empty argument.
            if (s.Equals(word, StringComparison.OrdinalIgnoreCase)) { op = letter; return true; }

            // Keyword prefix, e.g. "SCALE2" gives 'S' with argument "2"; no keyword is a prefix of
            // another, so table order does not change the outcome.
            if (s.StartsWith(word, StringComparison.OrdinalIgnoreCase))
            {
                op = letter;
                argument = s[word.Length..].Trim();
                return true;
            }
        }

        // Otherwise the first character decides: "R45" gives 'R' and "45", "m" gives 'M' and "".
        // Trailing text after a recognised letter becomes the argument, so "Xyz" still parses as
        // exit.
        op = char.ToUpperInvariant(s[0]);
        argument = s[1..].Trim();
        // Only the six operation letters succeed; "Q" fails.
        return op is 'M' or 'C' or 'R' or 'S' or 'B' or 'X';
    }

    // ------------------------------------------------------------- copying

    /// <summary>
    /// Adds translated clones of <paramref name="sources"/> to the document in one undoable step and
    /// returns them.
    /// </summary>
    public static List<Entity> CopyEntities(CommandContext ctx, IReadOnlyList<Entity> sources, Vec2 delta)
    {
        var copies = Entity.CloneSet(sources);
        foreach (var copy in copies)
        {
            // Clones start unselected whatever the sources' selection state.
            copy.IsSelected = false;
            // Each clone is translated point by point by delta before being added.
            copy.Transform(p => p + delta);
            ctx.Document.AddEntity(copy);
        }

        // Both closures capture the same copies list: the first removes the copies, the second
        // adds the very same instances back.
        ctx.Undo.Push(new LambdaUndo("MOCORO Copy",
            () => { ctx.Document.RemoveEntities(copies, true); ctx.Redraw(); },
            () => { foreach (var copy in copies) { ctx.Document.AddEntity(copy); } ctx.Redraw(); }));
        ctx.Redraw();
        return copies;
    }
}

// --------------------------------------------------------------- MSTRETCH

/// <summary>
/// MSTRETCH — multiple Stretch: any number of crossing windows share one base point and one
/// displacement; Enter stops collecting windows, then the transform is applied once.
/// </summary>
public sealed class MstretchCommand : CadCommandBase
{
    /// <summary>
    /// Corner1 and Corner2 record one window; MoreWindows loops to Corner1 on C or advances to
    /// BasePoint on Enter; the Displacement point applies the stretch and ends.
    /// </summary>
    private enum Phase { Corner1, Corner2, MoreWindows, BasePoint, Displacement }

    private Phase _phase = Phase.Corner1;
    private Vec2 _corner1;
    /// <summary>
    /// Each window is stored normalised as (min, max) corners.
    /// </summary>
    private readonly List<(Vec2 A, Vec2 B)> _windows = new();
    private Vec2 _base;

    public override string Name => "MSTRETCH";

    public override void Start(CommandContext ctx)
    {
        _windows.Clear();
        _phase = Phase.Corner1;
        RubberBandFrom = null;
        Prompt = "Chỉ góc thứ nhất của cửa sổ crossing:";
        ctx.Msg("MSTRETCH — nhiều cửa sổ crossing; C = thêm cửa sổ, Enter = xong");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Corner1:
                _corner1 = point;
                RubberBandFrom = point;
                _phase = Phase.Corner2;
                Prompt = "Chỉ góc đối diện:";
                return CommandResult.Continue;

            case Phase.Corner2:
                // RectMin/RectMax normalise the window so corners may be picked in any order, e.g.
                // (5,1) then (2,4) store (2,1)-(5,4).
                _windows.Add((ModifyGeometry.RectMin(_corner1, point), ModifyGeometry.RectMax(_corner1, point)));
                RubberBandFrom = null;
                _phase = Phase.MoreWindows;
                Prompt = $"Đã có {_windows.Count} cửa sổ — C = thêm, Enter = xong:";
                ctx.Msg($"MSTRETCH: cửa sổ {_windows.Count} đã ghi nhận.");
                return CommandResult.Continue;

            case Phase.BasePoint:
                _base = point;
                RubberBandFrom = point;
                _phase = Phase.Displacement;
                Prompt = "Chỉ điểm dịch chuyển:";
                return CommandResult.Continue;

            case Phase.Displacement:
                return Apply(ctx, point - _base);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Text only matters between windows; in other phases typing is ignored.
        if (_phase != Phase.MoreWindows || input.Length == 0) { return CommandResult.Continue; }

        // C or CROSSING begins another window.
        if (input.Equals("C", StringComparison.OrdinalIgnoreCase) ||
            input.Equals("CROSSING", StringComparison.OrdinalIgnoreCase))
        {
            _phase = Phase.Corner1;
            Prompt = "Chỉ góc thứ nhất của cửa sổ tiếp theo:";
            return CommandResult.Continue;
        }

        ctx.Msg("MSTRETCH: gõ C để thêm cửa sổ hoặc Enter để sang điểm gốc.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter advances only from MoreWindows.
        if (_phase == Phase.MoreWindows)
        {
            if (_windows.Count == 0) { ctx.Msg("MSTRETCH: chưa có cửa sổ nào."); return CommandResult.Cancelled; }

            _phase = Phase.BasePoint;
            Prompt = "Chỉ điểm gốc:";
            return CommandResult.Continue;
        }

        // Enter in any other phase cancels and discards the windows collected so far, including
        // while a further window is half drawn.
        ctx.Msg("MSTRETCH: cần đủ cửa sổ, điểm gốc và điểm dịch chuyển.");
        return CommandResult.Cancelled;
    }

    private CommandResult Apply(CommandContext ctx, Vec2 delta)
    {
        // Displacements shorter than 0.001 cancel before anything changes.
        if (delta.Length < 0.001) { ctx.Msg("MSTRETCH: độ dịch chuyển quá nhỏ."); return CommandResult.Cancelled; }

        // Targets are editable active entities touching or inside any window.
        var targets = CollectTargets(ctx.Document, _windows);
        if (targets.Count == 0) { ctx.Msg("MSTRETCH: không có đối tượng nào trong các cửa sổ."); return CommandResult.Cancelled; }

        var moved = 0;
        // moved is assigned inside the mutation lambda and read after MutateWithUndo returns.
        ExpressToolSupport.MutateWithUndo(ctx, targets,
            () => moved = StretchAcrossWindows(targets, _windows, delta), "MSTRETCH");

        // Still Completed when nothing moved, e.g. entities crossed by a window with no vertex
        // inside it.
        if (moved == 0) { ctx.Msg("MSTRETCH: không có đỉnh nào nằm trong cửa sổ."); }
        else { ctx.Msg($"MSTRETCH: {moved} đỉnh/đối tượng dịch chuyển qua {_windows.Count} cửa sổ."); }
        return CommandResult.Completed;
    }

    /// <summary>Editable entities crossed or enclosed by any window, across the active view.</summary>
    public static List<Entity> CollectTargets(ProjectDocument doc, IReadOnlyList<(Vec2 A, Vec2 B)> windows)
        => ExpressToolSupport.CollectEditable(doc, doc.ActiveEntities)
            .Where(e => windows.Any(w => e.IntersectsRect(w.A, w.B) || e.ContainedInRect(w.A, w.B))).ToList();

    /// <summary>Whether any window contains <paramref name="p"/>.</summary>
    public static bool InAnyWindow(Vec2 p, IReadOnlyList<(Vec2 A, Vec2 B)> windows)
        => windows.Any(w => RectSelection.PointInRect(p, w.A, w.B));

    /// <summary>
    /// Multi-window Stretch transform: each vertex that falls inside any window is displaced once;
    /// other entities move whole when enclosed by a window. A single window uses
    /// <see cref="ModifyGeometry.StretchEntities"/> directly.
    /// </summary>
    public static int StretchAcrossWindows(IEnumerable<Entity> entities, IReadOnlyList<(Vec2 A, Vec2 B)> windows, Vec2 delta)
    {
        // No windows: nothing moves and 0 is returned.
        if (windows.Count == 0) { return 0; }
        // Exactly one window delegates to ModifyGeometry.StretchEntities and passes its count
        // through.
        if (windows.Count == 1) { return ModifyGeometry.StretchEntities(entities, windows[0].A, windows[0].B, delta); }

        // Counts vertices for lines and polylines but whole entities in the default case, so units
        // are mixed; a line with both ends in windows counts 2.
        var moved = 0;
        foreach (var ent in entities)
        {
            switch (ent)
            {
                case CadLine l:
                    // Each endpoint is tested against the union of windows, so a point inside two
                    // overlapping windows moves once, not twice.
                    if (InAnyWindow(l.Start, windows)) { l.Start += delta; moved++; }
                    if (InAnyWindow(l.End, windows)) { l.End += delta; moved++; }
                    break;

                case CadPolyline pl:
                    // Polyline vertices are replaced in place by index.
                    for (var i = 0; i < pl.Vertices.Count; i++)
                    {
                        if (!InAnyWindow(pl.Vertices[i], windows)) { continue; }
                        pl.Vertices[i] += delta;
                        moved++;
                    }
                    break;

                case CadDimension dim:
                    // Dimensions, circles and arcs receive the same union predicate and add their
                    // own counts.
                    moved += dim.KeoTheoKhung(p => InAnyWindow(p, windows), delta);
                    break;

                case CadCircle circle:
                    moved += ModifyGeometry.StretchCircle(circle, circle, p => InAnyWindow(p, windows), delta);
                    break;

                case CadArc arc:
                    moved += ModifyGeometry.StretchArc(arc, arc, p => InAnyWindow(p, windows), delta);
                    break;

                default:
                    // Other types move whole only when a single window fully contains them; an
                    // entity spanning two windows without lying inside either stays put.
                    if (windows.Any(w => ent.ContainedInRect(w.A, w.B))) { ent.Transform(p => p + delta); moved++; }
                    break;
            }
        }
        return moved;
    }
}

// --------------------------------------------------------------- XDATA

/// <summary>
/// In-memory AutoCAD-style XData store. Not written to the drawing file — a loaded drawing has no XData.
/// </summary>
public static class ExpressXDataStore
{
    /// <summary>Entity id → appid → string value (DXF 1001/1000).</summary>
    private static readonly Dictionary<Guid, Dictionary<string, string>> Store = new();

    /// <summary>
    /// The name is trimmed and a blank name is silently ignored; the value is stored as given,
    /// empty allowed, overwriting any earlier one.
    /// </summary>
    public static void Set(Guid entityId, string appName, string value)
    {
        var key = appName.Trim();
        if (key.Length == 0) { return; }

        if (!Store.TryGetValue(entityId, out var bag))
        {
            // Bags are case-insensitive, so "App" and "APP" address the same entry.
            bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Store[entityId] = bag;
        }
        bag[key] = value;
    }

    public static bool TryGet(Guid entityId, string appName, out string value)
    {
        // Trims like Set; on a miss the value is "" and the result false.
        if (Store.TryGetValue(entityId, out var bag) && bag.TryGetValue(appName.Trim(), out value!)) { return true; }
        value = "";
        return false;
    }

    public static bool Remove(Guid entityId, string appName)
    {
        // An unknown entity yields false.
        if (!Store.TryGetValue(entityId, out var bag)) { return false; }
        var removed = bag.Remove(appName.Trim());
        // Emptied bags are dropped, so Count only counts entities holding at least one entry.
        if (bag.Count == 0) { Store.Remove(entityId); }
        return removed;
    }

    /// <summary>Name/value pairs attached to one entity, sorted by appid.</summary>
    public static IReadOnlyList<(string AppName, string Value)> Entries(Guid entityId)
        => Store.TryGetValue(entityId, out var bag)
            ? bag.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => (kv.Key, kv.Value)).ToList()
            : new List<(string, string)>();

    /// <summary>
    /// Number of entities with data, not number of entries.
    /// </summary>
    public static int Count => Store.Count;

    /// <summary>
    /// The store is static, so Clear wipes data for every entity in the process.
    /// </summary>
    public static void Clear() => Store.Clear();
}

/// <summary>
/// XDATA command — Express Tools style: pick one entity, name an application (appid), type its string
/// value, and the value becomes an entry of <see cref="ExpressXDataStore"/> for that entity. Stored
/// only in memory and off the saved file; undo restores the earlier value or removes the entry.
/// </summary>
public sealed class XdataCommand : CadCommandBase
{
    /// <summary>
    /// Pick, then AppName, then Value; the value entry completes the command.
    /// </summary>
    private enum Phase { Pick, AppName, Value }

    private Phase _phase = Phase.Pick;
    private Entity? _target;
    private string _app = "";

    public override string Name => "XDATA";

    public override void Start(CommandContext ctx)
    {
        _target = null;
        _app = "";

        // Exactly one selected entity skips Pick; zero or several fall back to picking.
        var selected = ctx.Document.SelectedEntities().ToList();
        if (selected.Count == 1)
        {
            _target = selected[0];
            _phase = Phase.AppName;
            Prompt = "Tên application (appid):";
            ctx.Msg("XDATA — " + _target.EntityType + " đã chọn; XData chỉ giữ trong bộ nhớ (không lưu file).");
        }
        else
        {
            _phase = Phase.Pick;
            Prompt = "Chọn đối tượng để gắn XData:";
            ctx.Msg("XDATA — gắn chuỗi extended data (chỉ trong bộ nhớ, không lưu vào file)");
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Clicks after an entity is chosen are ignored.
        if (_phase != Phase.Pick) { return CommandResult.Continue; }

        var hit = ExpressToolSupport.Pick(ctx, point);
        if (hit is null) { ctx.Msg("XDATA: không có đối tượng tại điểm vừa chỉ."); return CommandResult.Continue; }

        _target = hit;
        _phase = Phase.AppName;
        Prompt = "Tên application (appid):";
        // The handle shown is the first 8 characters of the Guid string.
        ctx.Msg("XDATA: " + hit.EntityType + " handle=" + hit.Id.ToString()[..8]);
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (_phase == Phase.AppName)
        {
            // A blank name keeps the AppName phase and asks again.
            if (input.Length == 0) { ctx.Msg("XDATA: cần tên application."); return CommandResult.Continue; }
            _app = input;

            _phase = Phase.Value;
            Prompt = "Giá trị cho '" + _app + "':";
            return CommandResult.Continue;
        }

        // The raw text, not the trimmed input, is stored, so surrounding spaces are kept in the
        // value.
        if (_phase == Phase.Value && _target is not null)
        {
            return Attach(ctx, _target, _app, text);
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at the Value prompt stores an empty string; in any other phase it cancels.
        if (_phase == Phase.Value && _target is not null) { return Attach(ctx, _target, _app, ""); }

        ctx.Msg("XDATA: cần đối tượng, tên application và giá trị.");
        return CommandResult.Cancelled;
    }

    /// <summary>Stores <paramref name="value"/> under <paramref name="appName"/> for the entity as one undoable step.</summary>
    public static CommandResult Attach(CommandContext ctx, Entity target, string appName, string value)
    {
        // Remember any earlier value so undo restores it (or removes the entry entirely).
        var had = ExpressXDataStore.TryGet(target.Id, appName, out var previous);
        // Set trims appName just like TryGet, so the earlier lookup and this write hit the same
        // key.
        ExpressXDataStore.Set(target.Id, appName, value);

        // The first closure restores the earlier value or removes the entry when none existed; the
        // second writes the new value again. Neither redraws.
        ctx.Undo.Push(new LambdaUndo("XDATA",
            () => { if (had) { ExpressXDataStore.Set(target.Id, appName, previous!); } else { ExpressXDataStore.Remove(target.Id, appName); } },
            () => ExpressXDataStore.Set(target.Id, appName, value)));
        ctx.Msg($"XDATA: {target.EntityType} handle={target.Id.ToString()[..8]} — {appName} = \"{value}\" "
                + "(chỉ trong bộ nhớ, không lưu vào bản vẽ).");
        // One attachment per run; the command ends after it.
        return CommandResult.Completed;
    }
}

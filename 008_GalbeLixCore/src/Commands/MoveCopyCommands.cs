/*
 * Implements the MOVE and COPY commands for a CAD document, which the host drives through Start,
 * OnPoint, OnText and OnEnter calls, plus PreviewAt for the cursor ghost. When ImpliedSelect
 * reports an existing selection, each command skips straight to its base-point step; otherwise it
 * first routes points and Enter to ImpliedSelect. MOVE tracks its step in a Phase value and
 * applies one displacement inside HostedDimFollow.Apply. COPY uses a _selecting flag and an Ask
 * value for pending options, and adds copies to the document as they are made. It then pushes
 * every copy from the session as one LambdaUndo in FinalizeSession.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>MOVE: pick base then destination; applies displacement to selection.</summary>
public sealed class MoveCommand : CadCommandBase
{
    public override bool NhaTapChonSauKhiXong => true;
    public override bool ChonQuaImpliedSelect => true;
    public override string Name => "MOVE";

    /// <summary>
    /// Normal flow is Select, Base, then Dest. Typing D at Base switches to Displacement, where the
    /// next picked point is used as the vector itself.
    /// </summary>
    private enum Phase { Select, Base, Dest, Displacement }
    private Phase _phase;
    /// <summary>
    /// _boxStart holds the first corner of a selection window while ImpliedSelect is collecting. It
    /// is passed by ref so ImpliedSelect can set and clear it.
    /// </summary>
    private Vec2? _base; private Vec2? _boxStart;

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // Clones are shifted by cursor minus base but never added to the document. For example,
        // base (1,1) and cursor (4,5) preview the selection moved by (3,4).
        if (_phase != Phase.Dest || _base is not Vec2 b) return Array.Empty<Entity>();
        var sel = ctx.Document.SelectedEntities().ToList();
        if (sel.Count == 0) return Array.Empty<Entity>();
        Vec2 delta = cursor - b;
        return sel.Select(e => { var c = e.CloneEntity(); c.Transform(p => p + delta); return c; }).ToList();
    }

    public override void Start(CommandContext ctx)
    {
        // Clears points from any earlier run so a stale base or window corner is not reused.
        _base = null; _boxStart = null;
        if (ImpliedSelect.HasSelection(ctx))
        {
            BeginBase(ctx);
            return;
        }
        _phase = Phase.Select;
        Prompt = "Chọn đối tượng:";
        ctx.Msg("MOVE");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_phase == Phase.Select)
        {
            return ImpliedSelect.OnPoint(ctx, point, ref _boxStart,
                p => RubberBandFrom = p);
        }
        // The selection is re-read on every point, so an empty selection at this stage cancels
        // instead of completing with nothing moved.
        var sel = ctx.Document.SelectedEntities().ToList();
        if (sel.Count == 0) return CommandResult.Cancelled;
        // In Displacement the point's coordinates are the delta, so picking (10,0) moves
        // everything 10 units along x.
        if (_phase == Phase.Displacement)
            return ApplyDelta(ctx, sel, point);
        if (_phase == Phase.Base)
        {
            _base = point;
            _phase = Phase.Dest;
            RubberBandFrom = point;
            Prompt = "Chỉ điểm đích <dùng điểm gốc làm vector dịch chuyển>:";
            return CommandResult.Continue;
        }
        // Dest is only reached after Base has set _base, which is why the null-forgiving access
        // holds. Base (2,3) and destination (5,7) give a delta of (3,4).
        return ApplyDelta(ctx, sel, point - _base!.Value);
    }

    private static CommandResult ApplyDelta(CommandContext ctx, IReadOnlyList<Entity> sel, Vec2 delta)
    {
        // The transform runs in a callback handed to HostedDimFollow.Apply together with the
        // selection and the label MOVE. Moving entities outside this callback would bypass
        // whatever Apply does around it.
        HostedDimFollow.Apply(ctx, sel, () =>
        {
            foreach (var e in sel)
                e.Transform(p => p + delta);
        }, "MOVE");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text is ignored while selecting. Blank input is treated exactly like Enter.
        if (_phase == Phase.Select) return CommandResult.Continue;
        string input = (text ?? "").Trim();
        if (input.Length == 0) return OnEnter(ctx);
        // The D option is only accepted at the base prompt. Any other text only prints a hint and
        // keeps the current phase.
        if (_phase == Phase.Base &&
            (input.Equals("D", StringComparison.OrdinalIgnoreCase) ||
             input.Equals("DISPLACEMENT", StringComparison.OrdinalIgnoreCase)))
        {
            _phase = Phase.Displacement;
            Prompt = "Nhập vector dịch chuyển:";
            return CommandResult.Continue;
        }
        ctx.Msg(_phase == Phase.Base
            ? "MOVE: chỉ một điểm, hoặc D."
            : "MOVE: chỉ một điểm.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_phase == Phase.Select)
            return ImpliedSelect.OnEnter(ctx, () => BeginBase(ctx));
        // Enter at the destination prompt uses the base point as the displacement vector, so base
        // (5,0) moves the selection by (5,0).
        if (_phase == Phase.Dest && _base is Vec2 b)
        {
            var sel = ctx.Document.SelectedEntities().ToList();
            if (sel.Count == 0) return CommandResult.Cancelled;
            return ApplyDelta(ctx, sel, b);
        }
        return CommandResult.Cancelled;
    }

    /// <summary>
    /// Clears the window corner and rubber band left over from the selection phase before asking
    /// for the base point.
    /// </summary>
    private void BeginBase(CommandContext ctx)
    {
        _phase = Phase.Base;
        _boxStart = null;
        RubberBandFrom = null;
        Prompt = "Chỉ điểm gốc hoặc [D=dịch chuyển] <dịch chuyển>:";
        ctx.Msg("MOVE");
    }
}

/// <summary>
/// COPY: pick base then destinations; "A" makes a linear array, "D" takes an
/// absolute displacement, "O" switches between single and multiple mode.
/// </summary>
public sealed class CopyCommand : CadCommandBase
{
    public override bool NhaTapChonSauKhiXong => true;
    public override bool ChonQuaImpliedSelect => true;
    public override string Name => "COPY";

    /// <summary>
    /// Ask names the option prompt awaiting an answer. None means the base prompt when _base is
    /// null, and the destination prompt otherwise.
    /// </summary>
    private enum Ask { None, Displacement, Mode, ArrayCount, ArrayPoint }

    private Vec2? _base;
    private Vec2? _boxStart;
    private bool _selecting;
    private Ask _ask;
    private int _arrayCount;
    /// <summary>
    /// Holds every copy added to the document this session, in creation order. UndoLastCopy trims
    /// the tail of this list, and FinalizeSession snapshots it into the undo step.
    /// </summary>
    private readonly List<Entity> _created = new();

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // No ghost is shown while answering the mode, array count or array point prompts, or
        // before a base point exists.
        if (_selecting || _ask is Ask.Mode or Ask.ArrayCount or Ask.ArrayPoint) return Array.Empty<Entity>();
        if (_base is not Vec2 b) return Array.Empty<Entity>();
        var sel = ctx.Document.SelectedEntities().ToList();
        if (sel.Count == 0) return Array.Empty<Entity>();
        Vec2 delta = cursor - b;
        return sel.Select(e => { var c = e.CloneEntity(); c.Transform(p => p + delta); return c; }).ToList();
    }

    public override void Start(CommandContext ctx)
    {
        _base = null;
        _boxStart = null;
        _ask = Ask.None;
        _arrayCount = 0;
        _created.Clear();
        ctx.Msg("Cài đặt hiện tại: Copy mode = " + ModeName(ctx));
        if (ImpliedSelect.HasSelection(ctx))
        {
            _selecting = false;
            PromptBase();
            return;
        }
        _selecting = true;
        Prompt = "Chọn đối tượng:";
        ctx.Msg("COPY");
    }

    /// <summary>
    /// A CopymodeCount of 0 means Multiple; any other value means Single.
    /// </summary>
    private static string ModeName(CommandContext ctx)
        => ctx.Settings.CopymodeCount == 0 ? "Multiple" : "Single";

    private void PromptBase()
    {
        _ask = Ask.None;
        // ExpectsNumericText is set true only while asking for an array count, so both prompt
        // helpers switch it back off.
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm gốc hoặc [D=dịch chuyển/O=chế độ] <dịch chuyển>:";
    }

    private void PromptDest()
    {
        _ask = Ask.None;
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm đích hoặc [A=mảng/E=thoát/U=hoàn tác] <thoát>:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_selecting)
        {
            return ImpliedSelect.OnPoint(ctx, point, ref _boxStart,
                p => RubberBandFrom = p);
        }

        var sel = ctx.Document.SelectedEntities().ToList();
        if (sel.Count == 0) return CommandResult.Cancelled;
        // Displacement makes one set of copies offset by the picked point's coordinates, then ends
        // the session.
        if (_ask == Ask.Displacement)
        {
            _created.AddRange(CreateCopies(ctx, sel, point));
            return FinalizeSession(ctx, _created);
        }
        // The original counts as the first array element, so only count − 1 sets are made. With
        // count 4, base (0,0) and point (2,0), copies land at +2, +4 and +6 along x.
        if (_ask == Ask.ArrayPoint && _base is Vec2 ab)
        {
            Vec2 step = point - ab;
            for (int i = 1; i < _arrayCount; i++)
                _created.AddRange(CreateCopies(ctx, sel, step * i));
            RubberBandFrom = _base;
            PromptDest();
            return CommandResult.Continue;
        }
        // The first point picked after selection becomes the base point.
        if (_base is not Vec2 b)
        {
            _base = point;
            RubberBandFrom = point;
            PromptDest();
            return CommandResult.Continue;
        }

        Vec2 delta = point - b;
        _created.AddRange(CreateCopies(ctx, sel, delta));
        // Single mode ends after one placement. Multiple mode returns to the destination prompt
        // for further copies.
        if (ctx.Settings.CopymodeCount != 0)
            return FinalizeSession(ctx, _created);
        RubberBandFrom = _base;
        PromptDest();
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_selecting) return CommandResult.Continue;
        string input = (text ?? "").Trim();
        if (input.Length == 0) return OnEnter(ctx);

        switch (_ask)
        {
            case Ask.Mode:
                if (Key(input, "S", "SINGLE")) ctx.Settings.CopymodeCount = 1;
                else if (Key(input, "M", "MULTIPLE")) ctx.Settings.CopymodeCount = 0;
                else
                {
                    ctx.Msg("COPY: trả lời S hoặc M.");
                    return CommandResult.Continue;
                }
                ctx.Msg("COPY: chế độ = " + ModeName(ctx) + ".");
                PromptBase();
                return CommandResult.Continue;
            case Ask.ArrayCount:
                // The count is parsed with the invariant culture. Non-integers and values below 2
                // re-ask without leaving the prompt.
                if (!int.TryParse(input, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int count) || count < 2)
                {
                    ctx.Msg("COPY: số phần tử phải là số nguyên ≥ 2.");
                    return CommandResult.Continue;
                }
                _arrayCount = count;
                _ask = Ask.ArrayPoint;
                Prompt = "Chỉ điểm đích của phần tử thứ hai:";
                return CommandResult.Continue;
            default:
                // Before a base point exists only D and O are offered; afterwards only E, U and A
                // are.
                if (_base is null)
                {
                    if (Key(input, "D", "DISPLACEMENT"))
                    {
                        _ask = Ask.Displacement;
                        Prompt = "Nhập vector dịch chuyển:";
                        return CommandResult.Continue;
                    }
                    if (Key(input, "O", "MODE"))
                    {
                        _ask = Ask.Mode;
                        Prompt = "Chế độ copy [S=một bản/M=nhiều bản] <"
                            + (ctx.Settings.CopymodeCount == 0 ? "M" : "S") + ">:";
                        return CommandResult.Continue;
                    }
                    ctx.Msg("COPY: chỉ một điểm, hoặc D / O.");
                    return CommandResult.Continue;
                }
                if (Key(input, "E", "EXIT")) return FinalizeSession(ctx, _created);
                if (Key(input, "U", "UNDO")) return UndoLastCopy(ctx);
                if (Key(input, "A", "ARRAY"))
                {
                    _ask = Ask.ArrayCount;
                    ExpectsNumericText = true;
                    Prompt = "Số phần tử của mảng (gồm cả bản gốc):";
                    return CommandResult.Continue;
                }
                ctx.Msg("COPY: chỉ một điểm, hoặc A / E / U.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Removes the last n created entities, where n is the current selection size, matching one
    /// placement's set of copies. With 3 selected and 9 created, the last 3 are removed. After an
    /// array, one U removes just one element's set.
    /// </summary>
    private CommandResult UndoLastCopy(CommandContext ctx)
    {
        int n = ctx.Document.SelectedEntities().Count();
        if (_created.Count == 0 || n == 0)
        {
            ctx.Msg("COPY: chưa có bản sao nào để hoàn tác.");
            return CommandResult.Continue;
        }
        // Math.Min keeps the range inside _created when fewer copies exist than selected entities.
        int take = Math.Min(n, _created.Count);
        var taken = _created.GetRange(_created.Count - take, take);
        ctx.Document.RemoveEntities(taken, false);
        _created.RemoveRange(_created.Count - take, take);
        ctx.Redraw();
        ctx.Msg("COPY: đã bỏ bản sao vừa tạo.");
        PromptDest();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Matches either the single letter or the full word, ignoring case.
    /// </summary>
    private static bool Key(string input, string letter, string word)
        => input.Equals(letter, StringComparison.OrdinalIgnoreCase)
        || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_selecting)
        {
            return ImpliedSelect.OnEnter(ctx, () =>
            {
                _selecting = false;
                _boxStart = null;
                RubberBandFrom = null;
                PromptBase();
            });
        }
        // Enter at any option prompt abandons that option and goes back to the base or destination
        // prompt, not out of the command.
        if (_ask != Ask.None)
        {
            if (_base is null) PromptBase(); else PromptDest();
            return CommandResult.Continue;
        }
        // Enter with no base and no pending option cancels. Otherwise it ends the session through
        // FinalizeSession, which itself cancels if nothing was copied.
        if (_base is null) return CommandResult.Cancelled;
        return FinalizeSession(ctx, _created);
    }

    /// <summary>
    /// Creates one set of copies of <paramref name="sources"/> moved by
    /// <paramref name="delta"/> and adds them to the document.
    /// </summary>
    public static List<Entity> CreateCopies(
        CommandContext ctx, IReadOnlyList<Entity> sources, Vec2 delta)
    {
        // Sources are cloned as one set via Entity.CloneSet. Each clone is then shifted and added,
        // so copies become part of the document before any undo step exists.
        var copies = Entity.CloneSet(sources);
        foreach (var e in copies) { e.Transform(p => p + delta); ctx.Document.AddEntity(e); }
        ctx.Redraw();
        return copies;
    }

    /// <summary>
    /// Pushes all copies made in the session as a single undo step.
    /// </summary>
    public static CommandResult FinalizeSession(CommandContext ctx, IReadOnlyList<Entity> created)
    {
        // With nothing copied, no undo step is pushed and the command reports Cancelled.
        if (created.Count == 0)
        {
            ctx.Msg("COPY: chưa tạo bản sao.");
            return CommandResult.Cancelled;
        }
        // A snapshot is taken so the undo step keeps its own list even though _created is later
        // cleared by Start or trimmed by UndoLastCopy.
        var made = created.ToList();
        // The active construct is captured now, so undo and redo act on the same construct even if
        // another becomes active later. With none active, an exception is thrown.
        var domain = ctx.Document.ActiveConstruct
            ?? throw new InvalidOperationException("Không có construct active.");
        // Both callbacks share copyRefs. The removing callback stores what RemoveEntitiesIn
        // returns, and the restoring callback calls Undo on it. Until a removal has run, copyRefs
        // stays Empty.
        GalbeLix.Core.Undo.ReferenceDetach copyRefs = GalbeLix.Core.Undo.ReferenceDetach.Empty;
        ctx.Undo.Push(new LambdaUndo("COPY", () =>
        {
            copyRefs = ctx.Document.RemoveEntitiesIn(domain, made, false);
            ctx.Redraw();
        }, () =>
        {
            ctx.Document.RestoreEntities(domain, made);
            copyRefs.Undo();
            ctx.Redraw();
        }));
        ctx.Msg($"COPY: +{made.Count} bản sao.");
        return CommandResult.Completed;
    }
}

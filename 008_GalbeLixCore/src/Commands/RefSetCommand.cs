/*
 * Works only inside an active reference-edit session: asks whether to add or remove, then applies
 * the selected objects to the document's working set as one undo step. Removing also drops the ids
 * from the session's own object set. Any change marks the session as having altered the working
 * set. Without a session, the command releases itself at start.
 */
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REFSET: trong phiên REFEDIT, thêm (A) hoặc bớt (R) đối tượng khỏi tập làm việc — vật trong tập làm việc
/// được ghi vào định nghĩa khối khi REFCLOSE lưu. Một bước undo.
/// </summary>
public sealed class RefSetCommand : CadCommandBase
{
    private Vec2? _boxStart;
    /// <summary>
    /// Null until A or R is chosen; true adds and false removes. Points are ignored while it is
    /// null.
    /// </summary>
    private bool? _them;

    public override string Name => "REFSET";
    public override bool ChonQuaImpliedSelect => true;

    public override void Start(CommandContext ctx)
    {
        _them = null;
        if (ctx.Document.PhienSuaThamChieu is null)
        {
            ctx.Msg("REFSET: chỉ dùng được khi đang REFEDIT.");
            ctx.Commands?.ReleaseActive();
            return;
        }
        Prompt = "Tập làm việc [A=thêm/R=bớt] <A>:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_them != null) return CommandResult.Continue;
        switch ((text ?? "").Trim().ToUpperInvariant())
        {
            // Blank input defaults to add, matching the <A> in the prompt.
            case "": case "A": case "ADD": _them = true; break;
            case "R": case "REMOVE": _them = false; break;
            default: ctx.Msg("REFSET: gõ A hoặc R."); return CommandResult.Continue;
        }
        ExpectsSelection = true;
        Prompt = "Chọn đối tượng, Enter để xong:";
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        => _them == null ? CommandResult.Continue : ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter before a choice is treated as blank text, which chooses add.
        if (_them == null) return OnText("", ctx);
        if (ctx.Document.PhienSuaThamChieu is not { } phien) return CommandResult.Cancelled;
        if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled) return CommandResult.Cancelled;
        var doc = ctx.Document;
        // The block reference being edited is excluded, so it never enters or leaves the working
        // set.
        var ids = doc.SelectedEntities().Where(e => e.Id != phien.BanChen.Id).Select(e => e.Id).ToList();
        bool them = _them.Value;
        // Snapshots of both sets and the flag let undo restore the exact earlier state, even when
        // an added id was already present.
        var truocTap = doc.RefEditWorkingSet.ToHashSet();
        var truocPhien = phien.VatCuaPhien.ToHashSet();
        var truocCo = phien.DaDoiTapLamViec;
        void Ap()
        {
            foreach (var id in ids)
            {
                if (them) doc.RefEditWorkingSet.Add(id);
                else { doc.RefEditWorkingSet.Remove(id); phien.VatCuaPhien.Remove(id); }
            }
            phien.DaDoiTapLamViec = true;
        }
        Ap();
        ctx.Undo.Push(new LambdaUndo("REFSET",
            () =>
            {
                doc.RefEditWorkingSet.Clear(); doc.RefEditWorkingSet.UnionWith(truocTap);
                phien.VatCuaPhien.Clear(); phien.VatCuaPhien.UnionWith(truocPhien);
                phien.DaDoiTapLamViec = truocCo;
                ctx.Redraw();
            },
            () => { Ap(); ctx.Redraw(); }));
        doc.ClearSelection();
        ctx.Msg($"REFSET: {(them ? "thêm" : "bớt")} {ids.Count} đối tượng.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

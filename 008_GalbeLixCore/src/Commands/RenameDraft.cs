using GalbeLix.Core;
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Quản lý Rename qua dialog AutoCAD-style.
/// Mỗi lần Rename commit ngay để user thấy change liên tục. Commit() sau Close
/// wrap toàn bộ ops vào 1 LambdaUndo cho Undo/Redo bundle (Ctrl+Z undo cả 5 đổi
/// nếu rename 5 layer).
/// </summary>
public sealed class RenameDraft
{
    /// <summary>
    /// Every rename is applied to the document immediately; this list only records what was applied
    /// so it can be reversed or bundled into one undo step.
    /// </summary>
    private readonly ProjectDocument _doc;
    private readonly List<(RenameCategory Loai, string Cu, string Moi)> _ops = new();

    public RenameDraft(ProjectDocument doc) { _doc = doc; }

    public int SoLanDoi => _ops.Count;

    public IReadOnlyList<string> Items(RenameCategory loai) =>
        RenameDialogEngine.Items(_doc, loai);

    public RenameOutcome Rename(RenameCategory loai, string oldName, string newName)
    {
        var outcome = RenameDialogEngine.Validate(_doc, loai, oldName, newName);
        if (outcome != RenameOutcome.Ok) return outcome;

        // Lấy canonical name (case-match item list).
        string canonical = RenameDialogEngine.Items(_doc, loai)
            .First(n => string.Equals(n, oldName.Trim(), StringComparison.OrdinalIgnoreCase));
        string newTrim = newName.Trim();

        // Only renames the engine reports as applied are recorded, so Rollback and undo never
        // reverse a change that did not happen.
        if (RenameDialogEngine.Apply(_doc, loai, canonical, newTrim))
        {
            _ops.Add((loai, canonical, newTrim));
        }
        return outcome;
    }

    /// <summary>Huỷ lệnh (Esc) → rollback ngược các op đã apply.</summary>
    public void Rollback()
    {
        // Renames are reversed newest first, because a later rename may have taken a name freed by
        // an earlier one; for example A→B then C→A must undo to A→C before B→A.
        for (int i = _ops.Count - 1; i >= 0; i--)
            RenameDialogEngine.Apply(_doc, _ops[i].Loai, _ops[i].Moi, _ops[i].Cu);
        _ops.Clear();
    }

    /// <summary>Đóng dialog → wrap tất cả ops thành 1 LambdaUndo để Undo bundle.</summary>
    public void Commit(CommandContext ctx)
    {
        // With nothing renamed, no empty undo entry is pushed and no message is printed.
        if (_ops.Count == 0) return;
        // The closure needs its own copy because the field is cleared next and the draft may be
        // reused.
        var ops = _ops.ToList(); // snapshot riêng để capture trong closure sau Clear
        _ops.Clear();

        ctx.Undo.Push(new LambdaUndo("RENAME", () =>
        {
            // Undo: rollback ngược đúng thứ tự reverse của apply.
            for (int i = ops.Count - 1; i >= 0; i--)
                RenameDialogEngine.Apply(_doc, ops[i].Loai, ops[i].Moi, ops[i].Cu);
            ctx.Redraw();
        }, () =>
        {
            // Redo replays in the original order, the reverse of undo.
            foreach (var (loai, cu, moi) in ops)
                RenameDialogEngine.Apply(_doc, loai, cu, moi);
            ctx.Redraw();
        }));

        ctx.Msg($"RENAME: đã đổi tên {ops.Count} mục.");
        ctx.Redraw();
    }
}

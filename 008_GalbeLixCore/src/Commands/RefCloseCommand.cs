/*
 * Ends a REFEDIT session, by typed Save/Discard or by Enter, which means Save. CloseSession clears
 * the document's REFEDIT flag, target and working set in every case. If a session object exists,
 * DongPhienThat first either writes the edit back to the block definition as one undo group or
 * undoes the session's steps.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command REFCLOSE (Đóng phiên REFEDIT, CAD-compat), CAD-compatible với .NET 8.
/// Behavior giống BCLOSE/CLOSEALL/NEW: status/prompt/undo/message, headless test support.
/// </summary>
public sealed class RefCloseCommand : CadCommandBase
{
    public override string Name => "REFCLOSE";

    public override void Start(CommandContext ctx)
    {
        // Without an active session only a message is printed and no prompt is set.
        if (!ctx.Document.RefEditActive)
        {
            ctx.Msg("REFCLOSE: không trong phiên REFEDIT.");
            return;
        }
        Prompt = "REFCLOSE [Save/Discard] <Save>:";
        ctx.Msg("REFCLOSE");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Checked again on each input; with no active session the command simply ends.
        if (!ctx.Document.RefEditActive)
        {
            ctx.Msg("REFCLOSE: không trong phiên REFEDIT.");
            return CommandResult.Completed;
        }
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;
        string up = trimmed.ToUpperInvariant();
        if (up == "SAVE" || up == "S")
            return CloseSession(ctx, "SAVE");
        if (up == "DISCARD" || up == "D")
            return CloseSession(ctx, "DISCARD");
        ctx.Msg("REFCLOSE: tùy chọn Save hoặc Discard.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!ctx.Document.RefEditActive)
            return CommandResult.Completed;
        return CloseSession(ctx, "SAVE");
    }

    public static CommandResult CloseSession(CommandContext ctx, string mode)
    {
        // Đóng phiên thật.
        var phien = ctx.Document.PhienSuaThamChieu;
        // A null session object skips write-back or rollback, and only the flags are cleared.
        if (phien is not null)
            DongPhienThat(ctx, phien, save: string.Equals(mode, "SAVE", StringComparison.OrdinalIgnoreCase));
        ctx.Document.RefEditActive = false;
        ctx.Document.RefEditTargetId = null;
        ctx.Document.RefEditWorkingSet.Clear();
        ctx.Msg("REFCLOSE: " + mode + " — đã đóng phiên REFEDIT.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static void DongPhienThat(CommandContext ctx, PhienSuaThamChieu phien, bool save)
    {
        var doc = ctx.Document;
        // Undo steps recorded during the session, fetched before the session is detached from the
        // document.
        var steps = ctx.Undo.LayCacBuocCuaPhien();
        // The session counts as changed if it has undo steps, its working set was changed, or the
        // working set is not empty.
        bool coThayDoi = steps.Count > 0 || phien.DaDoiTapLamViec || doc.RefEditWorkingSet.Count > 0;
        doc.PhienSuaThamChieu = null;

        // Save with no changes falls through to the rollback branch, so the entry step is undone
        // too.
        if (save && coThayDoi)
        {
            var save0 = phien.GhiVeDinhNghia(doc);
            // Entry step, session steps and write-back go into one group, so a single undo
            // reverses the whole edit.
            var group = new List<IUndoable> { phien.BuocVao };
            group.AddRange(steps);
            group.Add(save0);
            ctx.Undo.Push(new GroupUndo("REFEDIT", group));
            ctx.Msg($"REFCLOSE: đã lưu khối '{phien.Khoi.Name}' — mọi bản chèn của khối cập nhật theo.");
        }
        else
        {
            var rollback = new List<IUndoable> { phien.BuocVao };
            rollback.AddRange(steps);
            // Discard undoes the entry step together with the session steps as one group; unlike
            // the save branch, nothing is pushed onto the undo stack.
            UndoStack.PhatLaiTrongO(new UndoStack.OMoiNoiPhatLai(), new GroupUndo("REFEDIT", rollback).Undo);
        }
        // Geometry may have changed in either branch, so the cached spatial index is marked stale.
        doc.InvalidateSpatialIndex();
    }
}

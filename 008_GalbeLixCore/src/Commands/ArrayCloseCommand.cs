/*
 * Ends an array edit session on the document, either saving or discarding its changes.
 * CloseSession first writes the edited source entities back to the array, or drops them. It then
 * groups the session's undo steps, and only after that clears ArrayEditActive and
 * ArrayEditTargetId. Enter and Save behave the same; only Discard skips the write-back and rolls
 * the grouped steps back.
 */
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>Kết thúc phiên ARRAYEDIT.</summary>
public sealed class ArrayCloseCommand : CadCommandBase
{
    public override string Name => "ARRAYCLOSE";

    /// <summary>
    /// With no active session the command prints a message and sets no prompt.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        if (!ctx.Document.ArrayEditActive)
        {
            ctx.Msg("ARRAYCLOSE: not in array edit session.");
            return;
        }

        Prompt = "ARRAYCLOSE [Save/Discard] <Save>:";
        ctx.Msg("ARRAYCLOSE");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // The session is checked again on each input, and the command completes if it is no longer
        // active.
        if (!ctx.Document.ArrayEditActive)
        {
            ctx.Msg("ARRAYCLOSE: not in array edit session.");
            return CommandResult.Completed;
        }

        var s = text.Trim();
        // An empty line here keeps waiting; only OnEnter closes with the default.
        if (string.IsNullOrEmpty(s))
            return CommandResult.Continue;

        var u = s.ToUpperInvariant();
        if (u is "SAVE" or "S")
            return CloseSession(ctx, "SAVE");
        if (u is "DISCARD" or "D")
            return CloseSession(ctx, "DISCARD");

        ctx.Msg("ARRAYCLOSE: option Save or Discard.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!ctx.Document.ArrayEditActive)
            return CommandResult.Completed;
        // A null mode is not DISCARD, so Enter saves and prints the shorter message.
        return CloseSession(ctx, null);
    }

    public static CommandResult CloseSession(CommandContext ctx, string? mode)
    {
        bool discard = string.Equals(mode, "DISCARD", StringComparison.OrdinalIgnoreCase);
        // On save the write-back pushes its own undo step before the session steps are collected,
        // so swapping these two calls changes what ctx.Undo holds when LayCacBuocCuaPhien runs.
        GhiVeNguonMangNeuCo(ctx, discard);
        DongPhienHoanTac(ctx, discard);
        ctx.Document.ArrayEditActive = false;
        ctx.Document.ArrayEditTargetId = null;
        ctx.Msg(mode == null
            ? "ARRAYCLOSE: closed array edit session."
            : $"ARRAYCLOSE: {mode} — closed array edit session.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Ghi các đối tượng nguồn đã sửa trong phiên vào <see cref="CadArray.SourceEntities"/>
    /// kèm một bước hoàn tác. Hủy → chỉ đóng phiên, không ghi lại nguồn.</summary>
    private static void GhiVeNguonMangNeuCo(CommandContext ctx, bool boQua)
    {
        var php = ctx.Document.PhienSuaNguonMang;
        if (php == null) return;

        if (boQua)
        {
            ctx.Document.DongPhienSuaNguonMang();
            return;
        }

        // truoc and sau are captured once; undo and redo rebuild SourceEntities from them through
        // Entity.CloneSet keyed by Id, rather than assigning the captured sets.
        var mang = php.Mang;
        var truoc = php.AnhTruocPhien();
        var sau = php.NetDeGhiVe();
        mang.SourceEntities = Entity.CloneSet(sau, e => e.Id);
        ctx.Undo.Push(new Undo.LambdaUndo("ARRAYEDIT",
            undo: () => mang.SourceEntities = Entity.CloneSet(truoc, e => e.Id),
            redo: () => mang.SourceEntities = Entity.CloneSet(sau, e => e.Id)));
        ctx.Document.DongPhienSuaNguonMang();
    }

    /// <summary>Gộp các bước hoàn tác của phiên thành một nhóm. Save → đẩy nhóm vào lịch sử;
    /// Hủy → phát lại Undo của nhóm để trở về trạng thái lúc vào phiên.</summary>
    public static void DongPhienHoanTac(CommandContext ctx, bool boQua)
    {
        // With no open undo session, or no recorded steps, there is nothing to group.
        if (!ctx.Undo.SanPhien.HasValue) return;
        var buoc = ctx.Undo.LayCacBuocCuaPhien();
        if (buoc.Count == 0) return;
        var nhom = new Undo.GroupUndo("ARRAYEDIT", buoc);
        // Discard replays the group's Undo inside PhatLaiTrongO with a fresh OMoiNoiPhatLai and
        // pushes nothing. Save pushes the whole session as one ARRAYEDIT step.
        if (boQua)
            Undo.UndoStack.PhatLaiTrongO(new Undo.UndoStack.OMoiNoiPhatLai(), nhom.Undo);
        else
            ctx.Undo.Push(nhom);
    }
}

/*
 * Ends a block-edit session, either keeping or discarding the changes. Start and OnText check
 * BlockEditActive. The text tokens SAVE/S/LUU/L choose save and DISCARD/D/BO/B choose discard, and
 * a bare Enter also saves. CloseSession runs DongPhienCoVungLamViec when a PhienSoanKhoi exists,
 * then clears the block-edit flags and redraws. The helper restores or writes back the definition,
 * closes the session, ends the undo session, pushes one BEDIT undo entry for a saved change, and
 * restores the camera.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;


namespace GalbeLix.Core.Commands;

public sealed class BCloseCommand : CadCommandBase
{
    public override string Name => "BCLOSE";

    public override void Start(CommandContext ctx)
    {
        if (!ctx.Document.BlockEditActive)
        {
            ctx.Msg("BCLOSE: không trong phiên BEDIT.");
            return;
        }

        Prompt = "Enter option [Save/Discard changes] <Save>:";
        ctx.Msg("BCLOSE");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // The session is checked again, since it may have closed after Start.
        if (!ctx.Document.BlockEditActive)
        {
            ctx.Msg("BCLOSE: không trong phiên BEDIT.");
            return CommandResult.Completed;
        }

        string input = text.Trim();
        // Empty text keeps prompting. A bare Enter goes through OnEnter instead.
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // Uppercasing makes every token case-insensitive, so "save" and "s" both save.
        string token = input.ToUpperInvariant();
        if (token is "SAVE" or "S" or "LUU" or "L")
            return CloseSession(ctx, "SAVE");

        if (token is "DISCARD" or "D" or "BO" or "B")
            return CloseSession(ctx, "DISCARD");

        ctx.Msg("BCLOSE: tùy chọn Save hoặc Discard.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!ctx.Document.BlockEditActive)
            return CommandResult.Completed;

        // Bare Enter after option prompt: default Save.
        return CloseSession(ctx, mode: null);
    }

    /// <param name="mode">"SAVE" | "DISCARD"; null = default Save message from bare Enter.</param>
    public static CommandResult CloseSession(CommandContext ctx, string? mode)
    {
        ProjectDocument doc = ctx.Document;
        PhienSoanKhoi? phien = doc.PhienSoanKhoi;
        if (phien != null)
        {
            // Any mode other than DISCARD, including the null from a bare Enter, keeps the
            // changes.
            bool boQua = string.Equals(mode, "DISCARD", StringComparison.OrdinalIgnoreCase);
            DongPhienCoVungLamViec(ctx, phien, boQua);
        }

        // These flags are cleared even when no session object exists.
        doc.BlockEditActive = false;
        doc.BlockEditTargetName = null;
        ctx.Msg(mode == null
            ? "BCLOSE: đã đóng phiên BEDIT."
            : $"BCLOSE: {mode} — đã đóng phiên BEDIT.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Commit or discard edits inside the block editor; restores camera and undo stack.</summary>
    private static void DongPhienCoVungLamViec(CommandContext ctx, PhienSoanKhoi phien, bool boQua)
    {
        ProjectDocument doc = ctx.Document;
        BlockDefinition def = phien.Khoi;

        // Changes are assumed when the undo depth grew past the value recorded at the session's
        // start, or when DaGhiGiuaPhien is set.
        bool coThayDoi = ctx.Undo.Depth > phien.SanHoanTac || phien.DaGhiGiuaPhien;

        AnhKhoi? sau = null;
        // Discard copies the pre-session snapshot back into the definition. A save with no changes
        // touches nothing and pushes no undo entry.
        if (boQua)
        {
            phien.TruocPhien.DoVao(def);
        }
        else if (coThayDoi)
        {
            phien.GhiVeDinhNghia();
            // The post-save snapshot is taken after writing back, so redo can reapply exactly what
            // was stored.
            sau = AnhKhoi.Chup(def);
        }

        doc.DongPhienSoanKhoi();
        ctx.Undo.KetThucPhien();

        // The entry is pushed only after KetThucPhien, so the whole session becomes one BEDIT undo
        // step.
        if (sau != null)
        {
            AnhKhoi truoc = phien.TruocPhien;
            ctx.Undo.Push(new LambdaUndo("BEDIT",
                undo: () =>
                {
                    truoc.DoVao(def);
                    // The definition's contents changed, so the spatial index must be rebuilt for
                    // its inserts.
                    doc.InvalidateSpatialIndex();
                    ctx.Redraw();
                },
                redo: () =>
                {
                    sau.DoVao(def);
                    doc.InvalidateSpatialIndex();
                    ctx.Redraw();
                }));
            ctx.Msg($"BCLOSE: đã lưu khối '{def.Name}' — mọi bản chèn của khối cập nhật theo.");
        }
        else if (boQua)
        {
            ctx.Msg($"BCLOSE: bỏ mọi thay đổi trong khối '{def.Name}'.");
        }

        // The camera is restored on every path: save, discard, or no changes.
        ctx.Camera.Target = phien.TamNhinTruoc;
        ctx.Camera.Scale = phien.TiLeNhinTruoc;
        doc.InvalidateSpatialIndex();
    }
}

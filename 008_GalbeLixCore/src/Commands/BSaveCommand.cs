/*
 * Saves the current block-edit session back into its definition while staying in block-edit mode.
 * Start does the whole job through the static SaveBlockEdit, which the CLI and tests can call
 * without a running command, and then releases the active command.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// **BSAVE** — ghi phiên block edit vào definition, giữ trong BEDIT.
public sealed class BSaveCommand : CadCommandBase
{
    public override string Name => "BSAVE";

    public override void Start(CommandContext ctx)
    {
        // Releasing right after the save stops the command from waiting for input. The
        // null-conditional skips the release when no command manager is attached.
        SaveBlockEdit(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// Lưu phiên và giữ BEDIT (dùng từ CLI và test).
    public static CommandResult SaveBlockEdit(CommandContext ctx)
    {
        // Outside a session this reports and returns Completed, not Cancelled, so callers get no
        // error result.
        if (!ctx.Document.BlockEditActive)
        {
            ctx.Msg("BSAVE: không trong phiên BEDIT.");
            return CommandResult.Completed;
        }

        string name = ctx.Document.BlockEditTargetName ?? "?";
        // The message and redraw below still run when PhienSoanKhoi is null. Only the write-back,
        // the DaGhiGiuaPhien flag and the index reset depend on it.
        if (ctx.Document.PhienSoanKhoi is { } phien)
        {
            phien.GhiVeDinhNghia();
            phien.DaGhiGiuaPhien = true;
            ctx.Document.InvalidateSpatialIndex();
        }
        ctx.Msg(FormatSavedMessage(name));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string FormatSavedMessage(string blockName) =>
        $"BSAVE: đã lưu block '{blockName}'.";
}

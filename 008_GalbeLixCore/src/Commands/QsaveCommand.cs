namespace GalbeLix.Core.Commands;

// ─────────────────────────────────────────────────────────────
//  QSAVE — lưu in-place (không hỏi path nếu đã có)
// ─────────────────────────────────────────────────────────────

/// <summary>
/// <c>QSAVE</c> — quick save: nếu đã có <c>drawingPath</c> thì lưu thẳng to that file
/// qua <see cref="CommandContext.SaveProjectAs"/>; nếu chưa có → thông báo + gợi ý
/// <c>SAVEAS</c>. Kết thúc ngay như lệnh tức thời (không prompt).
/// </summary>
public sealed class QsaveCommand : CadCommandBase
{
    /// <inheritdoc />
    public override string Name => "QSAVE";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        ctx.Msg("QSAVE");
        ApplyQuickSave(ctx);
        // Releases the active slot right after Start so QSAVE behaves as an immediate command; a
        // null Commands skips this.
        ctx.Commands?.ReleaseActive();
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    // ── Shared apply ───────────────────────────────────────────

    /// <summary>
    /// In-place quick save — lưu vào <c>ctx.Document.FilePath</c> qua <see cref="CommandContext.SaveProjectAs"/>.
    /// Không đổi <c>drawingPath</c> khi đã có.
    /// </summary>
    public static CommandResult ApplyQuickSave(CommandContext ctx)
    {
        var result = TrySaveInPlace(ctx, out var detail);
        switch (result)
        {
            case InPlaceSaveResult.NoPath:
                ctx.Msg("QSAVE: chưa có file — dùng SAVEAS để lưu lần đầu.");
                break;
            case InPlaceSaveResult.NoSaver:
                ctx.Msg("QSAVE: không có project saver (App chưa wire).");
                break;
            case InPlaceSaveResult.Saved:
                ctx.Msg($"QSAVE: đã lưu {detail}");
                break;
            case InPlaceSaveResult.Error:
                ctx.Msg($"QSAVE: lỗi — {detail}");
                break;
        }

        // Always Completed: a failed save is only reported, never left open as a prompt.
        return CommandResult.Completed;
    }

    // ── In-place save helper (reused by QNEW) ──────────────────

    /// <summary>
    /// Lưu in-place vào <c>ctx.Document.FilePath</c> nếu có (không đổi <c>drawingPath</c>).
    /// </summary>
    public static InPlaceSaveResult TrySaveInPlace(CommandContext ctx, out string? detail)
    {
        detail = null;
        var path = ctx.Document.FilePath;
        // Checked before the saver so a drawing with no file reports NoPath even when no saver is
        // wired.
        if (string.IsNullOrWhiteSpace(path))
            return InPlaceSaveResult.NoPath;

        if (ctx.SaveProjectAs == null)
            return InPlaceSaveResult.NoSaver;

        try
        {
            // Auto field refresh before serialize.
            FieldAutoUpdate.RefreshIfEnabled(ctx, 2);
            // The existing path is passed back unchanged, so the save target never changes here.
            ctx.SaveProjectAs.Invoke(path);
            detail = path;
            return InPlaceSaveResult.Saved;
        }
        catch (Exception ex)
        {
            // Any exception becomes Error with its message as detail; it is never rethrown to the
            // caller.
            detail = ex.Message;
            return InPlaceSaveResult.Error;
        }
    }
}

using System;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLOSE — command map 2736 Modify (AutoCAD Close / `Ctrl+W`): close the current drawing.
/// Replaces it with a fresh 2-storey <see cref="ProjectDocument"/> (ZalleTia default);
/// dirty docs are discarded with a log line (QUIT/CLOSEALL own save-on-exit).
/// </summary>
public sealed class CloseCommand : CadCommandBase
{
    /// <summary>
    /// Closes with no save prompt; unsaved changes are dropped after a warning message.
    /// </summary>
    public override string Name => "CLOSE";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("CLOSE");
        ApplyClose(ctx);
        // Ends the command from Start itself, because no further input is expected.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// The dirty check only produces a message; the document is replaced either way. A missing
    /// IsDocumentDirty delegate counts as clean.
    /// </summary>
    public static void ApplyClose(CommandContext ctx, Func<ProjectDocument>? factory = null)
    {
        if (ctx.IsDocumentDirty?.Invoke() == true)
            ctx.Msg("CLOSE: document có thay đổi chưa lưu — đang hủy và tạo dự án mới.");

        ReplaceWithDefault(ctx, factory);
    }

    /// <summary>
    /// Replaces the active document with one built by <paramref name="factory"/>,
    /// or with the default project when none is given.
    /// </summary>
    public static void ReplaceWithDefault(CommandContext ctx, Func<ProjectDocument>? factory = null)
    {
        // With no factory given, ProjectDocument.CreateDefault builds the replacement.
        ctx.ReplaceDocument(factory ?? ProjectDocument.CreateDefault);
        ctx.Msg("Dự án mới ZalleTia (2 tầng).");
    }
}

/*
 * Walks the list of open drawings one at a time, making each the active document in turn, and
 * counts how many it closes. Only the document that was active when the command started (the
 * anchor) can raise the Save changes? [Y/N/C] prompt, and only when ctx.IsDocumentDirty reports
 * true. The walk then pauses until OnText gets an answer. Y saves in place through
 * QsaveCommand.TrySaveInPlace and then closes, N closes without saving, and C stops the whole
 * command; a failed save skips that drawing. Closing the anchor replaces it with a default
 * project, and the active document is set back to the anchor at the end or on cancel.
 */
using System;
using System.Collections.Generic;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLOSEALL - walk open drawings; prompt Save changes? [Y/N/C] on current anchor when dirty.
/// </summary>
public sealed class CloseAllCommand : CadCommandBase
{
    public override string Name => "CLOSEALL";

    /// <summary>
    /// Snapshot taken in Start; _index points at the drawing being handled or awaiting an answer.
    /// </summary>
    private IReadOnlyList<ProjectDocument> _docs = Array.Empty<ProjectDocument>();
    private int _index;
    /// <summary>
    /// The document active at Start. It is updated to the replacement when closed, so RestoreAnchor
    /// returns to a live document.
    /// </summary>
    private ProjectDocument? _anchor;
    private int _closed;
    private bool _prompting;
    /// <summary>
    /// Set once the walk ends or C is chosen; after that, any further text just completes.
    /// </summary>
    private bool _finished;

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("CLOSEALL");
        _docs = SaveAllCommand.ResolveDocuments(ctx);
        _index = 0;
        _closed = 0;
        _anchor = ctx.Document;
        _prompting = false;
        _finished = false;
        Advance(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_finished)
            return CommandResult.Completed;
        // Text that arrives with no pending prompt is ignored.
        if (!_prompting || _index >= _docs.Count)
            return CommandResult.Continue;

        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return Reprompt(ctx);

        switch (trimmed.ToUpperInvariant())
        {
            case "Y":
            case "YES":
                return HandleSaveYes(ctx);
            case "N":
            case "NO":
                return HandleDiscard(ctx);
            case "C":
            case "CANCEL":
                return HandleCancelDoc(ctx);
            default:
                return Reprompt(ctx);
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => _prompting ? Reprompt(ctx) : CommandResult.Completed;

    public override void OnCancel(CommandContext ctx)
    {
        RestoreAnchor(ctx);
        _prompting = false;
        base.OnCancel(ctx);
    }

    private CommandResult Advance(CommandContext ctx)
    {
        // Clean drawings close without asking. The loop stops at the first drawing that needs a
        // prompt and resumes from the same _index after the answer.
        while (_index < _docs.Count)
        {
            var doc = _docs[_index];
            ctx.Document = doc;
            if (NeedsSavePrompt(ctx, doc))
            {
                _prompting = true;
                Prompt = "Lưu thay đổi? [Y/N/C]:";
                ctx.Msg("CLOSEALL: bản vẽ có thay đổi chưa lưu — lưu? [Y/N/C]:");
                return CommandResult.Continue;
            }

            CloseOne(ctx, doc);
            _index++;
        }

        return Finish(ctx);
    }

    private CommandResult HandleSaveYes(CommandContext ctx)
    {
        var doc = _docs[_index];
        ctx.Document = doc;
        var result = QsaveCommand.TrySaveInPlace(ctx, out string? message);
        switch (result)
        {
            case InPlaceSaveResult.Saved:
                ctx.Msg($"CLOSEALL: đã lưu {message}");
                break;
            // Save failures leave the drawing open and move on to the next one rather than
            // stopping CLOSEALL.
            case InPlaceSaveResult.NoPath:
                ctx.Msg("CLOSEALL: chưa có file — dùng SAVEAS để lưu lần đầu (bỏ qua đóng bản vẽ này).");
                return SkipCurrent(ctx);
            case InPlaceSaveResult.NoSaver:
                ctx.Msg("CLOSEALL: không có project saver (App chưa wire) — bỏ qua đóng bản vẽ này.");
                return SkipCurrent(ctx);
            case InPlaceSaveResult.Error:
                ctx.Msg("CLOSEALL: lỗi lưu — " + message + " (bỏ qua đóng bản vẽ này).");
                return SkipCurrent(ctx);
        }

        return CloseCurrentAndAdvance(ctx);
    }

    private CommandResult HandleDiscard(CommandContext ctx) => CloseCurrentAndAdvance(ctx);

    private CommandResult HandleCancelDoc(CommandContext ctx)
    {
        ctx.Msg("CLOSEALL: hủy đóng bản vẽ hiện tại — dừng CLOSEALL.");
        RestoreAnchor(ctx);
        _prompting = false;
        _finished = true;
        Prompt = "";
        return CommandResult.Cancelled;
    }

    private CommandResult CloseCurrentAndAdvance(CommandContext ctx)
    {
        CloseOne(ctx, _docs[_index]);
        _index++;
        _prompting = false;
        Prompt = "";
        return Advance(ctx);
    }

    private CommandResult SkipCurrent(CommandContext ctx)
    {
        _index++;
        _prompting = false;
        Prompt = "";
        return Advance(ctx);
    }

    private void CloseOne(CommandContext ctx, ProjectDocument doc)
    {
        // Only the anchor is actually replaced, via CloseCommand.ReplaceWithDefault; other
        // drawings are just counted. For example, three drawings with the anchor second give one
        // replacement and _closed = 3.
        if (ReferenceEquals(doc, _anchor))
        {
            CloseCommand.ReplaceWithDefault(ctx);
            _anchor = ctx.Document;
        }

        _closed++;
    }

    private CommandResult Finish(CommandContext ctx)
    {
        RestoreAnchor(ctx);
        _prompting = false;
        _finished = true;
        Prompt = "";
        ctx.Msg($"CLOSEALL: đã đóng {_closed} bản vẽ");
        return CommandResult.Completed;
    }

    private void RestoreAnchor(CommandContext ctx)
    {
        if (_anchor != null)
            ctx.Document = _anchor;
    }

    private CommandResult Reprompt(CommandContext ctx)
    {
        ctx.Msg("CLOSEALL: chọn Y (lưu), N (không lưu) hoặc C (hủy).");
        Prompt = "Lưu thay đổi? [Y/N/C]:";
        return CommandResult.Continue;
    }

    internal static bool NeedsSavePrompt(
        CommandContext ctx, ProjectDocument doc, ProjectDocument? anchor)
    {
        if (!ReferenceEquals(doc, anchor))
            return false;
        // A missing IsDocumentDirty callback counts as clean.
        return ctx.IsDocumentDirty?.Invoke() == true;
    }

    private bool NeedsSavePrompt(CommandContext ctx, ProjectDocument doc)
        => NeedsSavePrompt(ctx, doc, _anchor);
}

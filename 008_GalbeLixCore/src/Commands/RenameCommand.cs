/*
 * Walks the user through renaming a block or a layer in three prompts: object type, old name, then
 * new name. The instance fields carry the chosen kind and the old name between steps. ApplyRename
 * does the work through DocumentRename. When that succeeds, it pushes an undo entry that renames
 * the item back and forth, then reports the change and redraws. It is public and static, so other
 * code can run a rename without going through the prompts.
 */
using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>RENAME</c> — rename a block or layer from the command line.
/// </summary>
public sealed class RenameCommand : CadCommandBase
{
    private enum Step { ObjectType, OldName, NewName }

    public override string Name => "RENAME";

    private Step _step;
    private RenameKind? _kind;
    private string? _oldName;

    public override void Start(CommandContext ctx)
    {
        // Resets all step state so a reused instance starts again from the type prompt.
        _step = Step.ObjectType;
        _kind = null;
        _oldName = null;
        Prompt = "Loại đối tượng [Block/LAyer] <B>: B=block, LA=layer";
        ctx.Msg("RENAME — đổi tên block hoặc layer");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input leaves the step unchanged and keeps the same prompt.
        var input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        return _step switch
        {
            Step.ObjectType => ParseObjectType(input, ctx),
            Step.OldName => CaptureOldName(input, ctx),
            Step.NewName => ApplyNewName(input, ctx),
            _ => CommandResult.Continue,
        };
    }

    private CommandResult ParseObjectType(string input, CommandContext ctx)
    {
        if (!TryParseKind(input, out var kind))
        {
            ctx.Msg("RENAME: nhập B (block) hoặc LA (layer).");
            return CommandResult.Continue;
        }

        _kind = kind;
        _step = Step.OldName;
        Prompt = kind == RenameKind.Block ? "Tên block cũ:" : "Tên layer cũ:";
        return CommandResult.Continue;
    }

    private CommandResult CaptureOldName(string input, CommandContext ctx)
    {
        // The old name is kept as typed. Whether it exists is checked only when ApplyRename calls
        // DocumentRename.
        _oldName = input;
        _step = Step.NewName;
        Prompt = _kind == RenameKind.Block
            ? $"Tên block mới (từ '{input}'):"
            : $"Tên layer mới (từ '{input}'):";
        return CommandResult.Continue;
    }

    private CommandResult ApplyNewName(string input, CommandContext ctx)
    {
        // Ends the command as Cancelled if the type or the old name was never captured.
        if (_kind is null || string.IsNullOrEmpty(_oldName))
            return CommandResult.Cancelled;
        return ApplyRename(ctx, _kind.Value, _oldName, input);
    }

    public static CommandResult ApplyRename(CommandContext ctx, RenameKind kind, string oldName, string newName)
    {
        var doc = ctx.Document;
        string msg;
        // The chosen DocumentRename method does the rename and fills msg with the reason when it
        // fails.
        bool ok = kind switch
        {
            RenameKind.Block => DocumentRename.TryRenameBlock(doc, oldName, newName, out msg),
            RenameKind.Layer => DocumentRename.TryRenameLayer(doc, oldName, newName, out msg),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

        if (!ok)
        {
            ctx.Msg("RENAME: " + msg);
            // A failed rename ends the command without pushing any undo entry.
            return CommandResult.Cancelled;
        }

        var label = kind == RenameKind.Block ? "block" : "layer";
        // The closures capture doc, kind and both names. Undo renames newName back to oldName, and
        // redo repeats the forward rename. The results of those calls are discarded.
        ctx.Undo.Push(new LambdaUndo(
            "RENAME",
            undo: () =>
            {
                if (kind == RenameKind.Block)
                    DocumentRename.TryRenameBlock(doc, newName, oldName, out _);
                else
                    DocumentRename.TryRenameLayer(doc, newName, oldName, out _);
                ctx.Redraw();
            },
            redo: () =>
            {
                if (kind == RenameKind.Block)
                    DocumentRename.TryRenameBlock(doc, oldName, newName, out _);
                else
                    DocumentRename.TryRenameLayer(doc, oldName, newName, out _);
                ctx.Redraw();
            }));

        ctx.Msg($"RENAME: {label} '{oldName}' → '{newName}'.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseKind(string input, out RenameKind kind)
    {
        // Kind starts as Block, so blank input returns true with Block. The upper-invariant
        // comparison maps "la" or "Layer" to Layer, and any other text returns false.
        kind = RenameKind.Block;
        if (string.IsNullOrWhiteSpace(input))
            return true;

        var t = input.Trim().ToUpperInvariant();
        if (t is "B" or "BLOCK" or "BL")
        {
            kind = RenameKind.Block;
            return true;
        }

        if (t is "LA" or "LAYER" or "LAY")
        {
            kind = RenameKind.Layer;
            return true;
        }

        return false;
    }
}

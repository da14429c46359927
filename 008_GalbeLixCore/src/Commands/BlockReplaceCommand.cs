/*
 * Retargets block references from one block to another over a two-step text prompt: the source
 * name first, then the destination name. _step and _sourceName carry the state between the OnText
 * calls, and Start must reset them before the command is reused. ReplaceBlocks checks both names
 * against the document's Blocks. It then renames every matching reference in the active entities.
 * It records one undo step that holds each reference's old name, and then redraws.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>BLOCKREPLACE</c> — thay <c>CadBlockReference.BlockName</c> của các insert dùng block nguồn
/// sang block đích trong các entity active, một bước undo, rồi Redraw.
/// </summary>
public sealed class BlockReplaceCommand : CadCommandBase
{
    public override string Name => name;
    private const string name = "BLOCKREPLACE";
    private enum Step
    {
        SourceName,
        DestName,
    }

    /// <summary>
    /// Selects which name the next OnText input is taken as.
    /// </summary>
    private Step _step;
    private string? _sourceName;

    public override void Start(CommandContext ctx)
    {
        _step = Step.SourceName;
        _sourceName = null;
        this.Prompt = "Tên block nguồn:";
        ctx.Msg("BLOCKREPLACE — thay block insert theo tên block nguồn/đích");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Empty input keeps the current step and prompts again instead of cancelling.
        if (string.IsNullOrEmpty(input))
        {
            ctx.Msg(_step == Step.SourceName
                ? "BLOCKREPLACE: cần tên block nguồn."
                : "BLOCKREPLACE: cần tên block đích.");
            return CommandResult.Continue;
        }

        // _sourceName is non-null in the DestName branch, because only CaptureSourceName moves the
        // step there after storing it.
        return _step switch
        {
            Step.SourceName => CaptureSourceName(input, ctx),
            Step.DestName => ReplaceBlocks(ctx, _sourceName!, input),
            _ => CommandResult.Continue,
        };
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // BlockReplace cần tên nguồn và đích bắt buộc — không có lựa chọn mặc định.
        return CommandResult.Cancelled;
    }

    private CommandResult CaptureSourceName(string input, CommandContext ctx)
    {
        var doc = ctx.Document;
        // Checking here lets the user retype a bad source before being asked for the destination.
        // ReplaceBlocks checks again because it is public and can be called directly.
        if (!doc.Blocks.ContainsKey(input))
        {
            ctx.Msg($"BLOCKREPLACE: không có block nguồn '{input}'.");
            return CommandResult.Continue;
        }

        _sourceName = input;
        _step = Step.DestName;
        this.Prompt = $"Tên block đích (từ '{input}'):";
        return CommandResult.Continue;
    }

    /// <summary>Tìm insert reference dùng block <paramref name="blockName"/> trong
    /// <paramref name="entities"/>.</summary>
    public static IReadOnlyList<CadBlockReference> FindInserts(
        System.Collections.Generic.IEnumerable<Entity> entities,
        string blockName) =>
        AttsyncCommand.FindInserts(entities, blockName);

    /// <summary>Thay <c>BlockName</c> của insert dùng <paramref name="sourceName"/> thành
    /// <paramref name="destName"/>, một bước undo. Tìm mọi insert dùng block nguồn trong các entity
    /// active, lưu BlockName cũ, đặt BlockName mới, push undo stack, Redraw.</summary>
    public static CommandResult ReplaceBlocks(
        CommandContext ctx,
        string sourceName,
        string destName)
    {
        var doc = ctx.Document;
        if (!doc.Blocks.TryGetValue(sourceName, out var sourceBlock))
        {
            ctx.Msg($"BLOCKREPLACE: không có block nguồn '{sourceName}'.");
            return CommandResult.Continue;
        }

        if (!doc.Blocks.TryGetValue(destName, out var destBlock))
        {
            ctx.Msg($"BLOCKREPLACE: không có block đích '{destName}'.");
            return CommandResult.Continue;
        }

        // The inserts receive the Name stored on the block entry, not the text as typed.
        var src = sourceBlock.Name;
        var canonicalDest = destBlock.Name;
        // The comparison ignores case, so "Door" to "DOOR" counts as the same block and changes
        // nothing.
        if (string.Equals(src, canonicalDest, System.StringComparison.OrdinalIgnoreCase))
        {
            ctx.Msg($"BLOCKREPLACE: nguồn và đích cùng block '{canonicalDest}'; không thay.");
            return CommandResult.Completed;
        }

        var inserts = FindInserts(doc.ActiveEntities, src);
        if (inserts.Count == 0)
        {
            ctx.Msg($"BLOCKREPLACE: '{src}' → '{canonicalDest}'; 0 insert trong construct active.");
            return CommandResult.Completed;
        }

        // The old names are captured before any change, so undo can restore each reference to its
        // own previous value.
        var before = inserts.Select(i => (Ref: i, Name: i.BlockName)).ToList();
        foreach (var insert in inserts)
        {
            insert.BlockName = canonicalDest;
        }

        // Undo restores the captured names. Redo reapplies canonicalDest to the same reference
        // list rather than searching again, so references added later are not touched.
        ctx.Undo.Push(new LambdaUndo(
            "BLOCKREPLACE",
            () =>
            {
                foreach (var (Ref, Name) in before)
                {
                    Ref.BlockName = Name;
                }

                ctx.Redraw();
            },
            () =>
            {
                foreach (var insert in inserts)
                {
                    insert.BlockName = canonicalDest;
                }

                ctx.Redraw();
            }));
        ctx.Msg($"BLOCKREPLACE: '{src}' → '{canonicalDest}'; {inserts.Count} insert.");
        // The redraw after pushing the undo step makes the display match the renamed references.
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

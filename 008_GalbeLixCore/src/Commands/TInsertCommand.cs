/*
 * Drives an interactive insert in two phases: typed text is resolved against the document's Blocks
 * dictionary, then a picked point places a 1×1 CadTable whose only cell holds the resolved block
 * name. _phase and _blockName carry the state from OnText to OnPoint, and Start resets both, so
 * each run must begin with Start. The static helpers check their own input, so ApplyAsTable and
 * ApplyAsBlock can also be called without the prompts. ApplyAsBlock adds a CadBlockReference
 * instead of a table.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>TINSERT — place a single-cell table from block name (MVP scope).</summary>
public sealed class TInsertCommand : CadCommandBase
{
    /// <summary>
    /// Gates the input handlers: text is read only in BlockName, and points only in Insertion.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Holds the canonical name returned by TryResolveBlockName once typed text is accepted; it is
    /// null until then.
    /// </summary>
    private string? _blockName;

    private enum Phase
    {
        BlockName,
        Insertion
    }

    public override string Name => "TINSERT";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.BlockName;
        _blockName = null;
        RubberBandFrom = null;

        // With no blocks the method returns before Prompt is set, so _phase stays BlockName and
        // any typed name fails to resolve.
        if (ctx.Document.Blocks.Count == 0)
        {
            ctx.Msg("TINSERT: chưa có block. Dùng BLOCK trước.");
            return;
        }

        ctx.Msg("Blocks: " + string.Join(", ", ctx.Document.Blocks.Keys));
        Prompt = "Tên block:";
        ctx.Msg("TINSERT — chèn bảng 1 hàng từ tên block (MVP)");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_phase != Phase.BlockName)
            return CommandResult.Continue;

        return CaptureBlockName(ctx, text);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A point that arrives before a name is accepted is ignored, and the command keeps
        // waiting.
        if (_phase != Phase.Insertion || _blockName is null)
            return CommandResult.Continue;

        // The stored name is resolved again inside ApplyAsTable, because that method checks its
        // argument for every caller.
        return ApplyAsTable(ctx, point, _blockName);
    }

    /// <summary>
    /// Enter ends the command in either phase without inserting anything.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    /// <summary>Resolve block name against the document's blocks.</summary>
    public static bool TryResolveBlockName(CommandContext ctx, string input, out string canonicalName)
    {
        canonicalName = "";
        if (string.IsNullOrWhiteSpace(input))
            return false;

        // The lookup uses the trimmed input, so "  Door " finds the entry stored under "Door".
        if (!ctx.Document.Blocks.TryGetValue(input.Trim(), out var block))
            return false;

        // The block's own Name is preferred; the trimmed input is used only when that Name is
        // blank.
        canonicalName = string.IsNullOrWhiteSpace(block.Name) ? input.Trim() : block.Name;
        return true;
    }

    /// <summary>Build a 1×1 <see cref="CadTable"/> containing <paramref name="blockName"/> as cell text.</summary>
    public static CadTable BuildOneRowTable(
        Vec2 insertion,
        string blockName,
        Guid layerId,
        Guid levelId,
        double cellWidth = 1000,
        double cellHeight = 500)
    {
        // One row and one column give the single cell at (0, 0) that is filled on the next line.
        var table = TableCommand.NewTable(insertion, 1, 1, cellWidth, cellHeight, layerId, levelId);
        table.SetCell(0, 0, blockName);
        return table;
    }

    /// <summary>Build a <see cref="CadBlockReference"/> MVP — records block name only without parsing block attributes.</summary>
    public static CadBlockReference NewBlockReference(
        string blockName,
        Vec2 insertion,
        Guid layerId,
        Guid levelId)
    {
        return new CadBlockReference
        {
            BlockName = blockName,
            Insertion = insertion,
            LayerId = layerId,
            LevelId = levelId
        };
    }

    /// <summary>MVP insert: creates a 1×1 table holding the block name.</summary>
    public static CommandResult ApplyAsTable(CommandContext ctx, Vec2 insertion, string blockName)
    {
        if (!TryResolveBlockName(ctx, blockName, out var resolvedName))
        {
            ctx.Msg($"TINSERT: không có block '{blockName}'.");
            return CommandResult.Cancelled;
        }

        // Cell width keeps the 1000 default, and the height comes from the table styles with 500
        // passed in, the same value as the helper's default height.
        var table = BuildOneRowTable(
            insertion,
            resolvedName,
            ctx.Document.CurrentLayerId,
            ctx.Document.ActiveLevelId,
            cellHeight: ctx.Document.TableStyles.GetEffectiveRowHeightMm(500));
        // Style and lineweight are applied before AddWithUndo, so the table is added with both
        // already set.
        TableStyleCommand.ApplyCurrentStyle(table, ctx);
        LweightCommand.ApplyCurrentLineweight(table, ctx);

        ctx.AddWithUndo(table, "TINSERT");
        ctx.Msg($"TINSERT: bảng 1×1 — '{resolvedName}'.");
        return CommandResult.Completed;
    }

    public static CommandResult ApplyAsBlock(CommandContext ctx, Vec2 insertion, string blockName)
    {
        if (!TryResolveBlockName(ctx, blockName, out var resolvedName))
        {
            ctx.Msg($"TINSERT: không có block '{blockName}'.");
            return CommandResult.Cancelled;
        }

        var blockRef = NewBlockReference(
            resolvedName,
            insertion,
            ctx.Document.CurrentLayerId,
            ctx.Document.ActiveLevelId);
        LweightCommand.ApplyCurrentLineweight(blockRef, ctx);

        ctx.AddWithUndo(blockRef, "TINSERT");
        ctx.Msg("TINSERT: inserted as block (MVP)");
        return CommandResult.Completed;
    }

    private CommandResult CaptureBlockName(CommandContext ctx, string text)
    {
        var name = text.Trim();
        // Text made only of spaces is rejected here, and the prompt stays open for another try.
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("TINSERT: cần tên block.");
            return CommandResult.Continue;
        }

        // An unknown name keeps the command in BlockName so the user can type again, whereas
        // ApplyAsTable cancels in the same case.
        if (!TryResolveBlockName(ctx, name, out var canonical))
        {
            ctx.Msg($"TINSERT: không có block '{name}'.");
            return CommandResult.Continue;
        }

        // Phase and prompt change only after a successful lookup, so a failed lookup leaves the
        // earlier state untouched.
        _blockName = canonical;
        _phase = Phase.Insertion;
        Prompt = "Chỉ điểm chèn:";
        return CommandResult.Continue;
    }
}

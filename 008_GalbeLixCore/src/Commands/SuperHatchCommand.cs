/*
 * Drives a three-step prompt that turns a point picked inside a closed boundary into a SOLID
 * hatch, tagged with an image, block, xref or wipeout display source. The user first chooses a
 * source. The block source also asks for the name of a block defined in the document and checks
 * it, while the other sources go straight to point picking. On a pick, BoundaryDetector looks for
 * a closed boundary around the point. The new hatch carries the source tag on itself and in the
 * document's SuperHatchSources map under the hatch id. _step, _source and _blockName are per-run
 * state that Start resets.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SUPERHATCH — hatch SOLID trong biên kín; nguồn hiển thị là Image / Block / Xref / Wipeout.
/// MVP: điểm bên trong → <see cref="BoundaryDetector"/> → CadHatch SOLID + tag trên tài liệu.
/// </summary>
public sealed class SuperHatchCommand : CadCommandBase
{
    public enum SourceKind
    {
        Image,
        Block,
        Xref,
        Wipeout,
    }

    /// <summary>
    /// Current prompt stage. OnEnter, OnText and OnPoint all branch on it, and only PickPoint
    /// accepts points.
    /// </summary>
    private enum Step
    {
        Option,
        BlockName,
        PickPoint,
    }

    private Step _step;
    private SourceKind _source = SourceKind.Block;
    private string? _blockName;

    public override string Name => "SUPERHATCH";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Option;
        _source = SourceKind.Block;
        _blockName = null;
        RubberBandFrom = null;
        Prompt = "SUPERHATCH [I]mage / [B]lock / [X]ref / [W]ipeout <B>:";
        ctx.Msg("SUPERHATCH — hatch bằng Image / Block / Xref / Wipeout (Enter = Block).");
    }

    /// <summary>
    /// Enter means something different at each step: at the option step it selects the Block
    /// default, at the name step it repeats the request, and at the pick step it ends the command
    /// as cancelled.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Option)
            return BeginBlock(ctx, null);
        if (_step == Step.BlockName)
        {
            ctx.Msg("SUPERHATCH B: cần tên block.");
            return CommandResult.Continue;
        }

        ctx.Msg("SUPERHATCH: chỉ điểm bên trong vùng kín.");
        return CommandResult.Cancelled;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return _step switch
        {
            Step.BlockName => HandleBlockName(t, ctx),
            Step.PickPoint => HandlePickPointText(t, ctx),
            _ => HandleOption(t, ctx),
        };
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.PickPoint)
        {
            ctx.Msg("SUPERHATCH: chọn I / B / X / W trước (hoặc Enter = Block).");
            return CommandResult.Continue;
        }

        return CreateFromPick(point, ctx);
    }

    /// <summary>
    /// Splits on the first space so a source and a block name can come in one line. For example, "B
    /// Door" gives first "B" and rest "Door" and goes straight to the name check. Any rest after I,
    /// X or W is ignored.
    /// </summary>
    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        string first;
        string? rest = null;
        var space = input.IndexOf(' ');
        if (space > 0)
        {
            first = input[..space].Trim();
            rest = input[(space + 1)..].Trim();
            if (rest.Length == 0)
                rest = null;
        }
        else
            first = input;

        if (!TryParseOption(first, out var kind))
        {
            ctx.Msg("SUPERHATCH: dùng I (image), B (block), X (xref), hoặc W (wipeout).");
            return CommandResult.Continue;
        }

        return kind switch
        {
            SourceKind.Block => BeginBlock(ctx, rest),
            SourceKind.Image => BeginPick(ctx, SourceKind.Image),
            SourceKind.Xref => BeginPick(ctx, SourceKind.Xref),
            SourceKind.Wipeout => BeginPick(ctx, SourceKind.Wipeout),
            _ => CommandResult.Continue
        };
    }

    /// <summary>
    /// When a name is already supplied, the name prompt is skipped. Otherwise _blockName is cleared
    /// so a name from an earlier attempt is not reused.
    /// </summary>
    private CommandResult BeginBlock(CommandContext ctx, string? rest)
    {
        _source = SourceKind.Block;
        if (!string.IsNullOrWhiteSpace(rest))
            return HandleBlockName(rest, ctx);

        _step = Step.BlockName;
        _blockName = null;
        Prompt = "Tên block SUPERHATCH:";
        ctx.Msg("SUPERHATCH Block — nhập tên block đã định nghĩa.");
        return CommandResult.Continue;
    }

    private CommandResult HandleBlockName(string input, CommandContext ctx)
    {
        // Surrounding double quotes are stripped, so a quoted name with spaces is looked up
        // without them. A name that is not in the document's block table keeps the name step
        // active for another try.
        var name = input.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(name))
        {
            ctx.Msg("SUPERHATCH B: cần tên block.");
            return CommandResult.Continue;
        }

        if (!ctx.Document.Blocks.ContainsKey(name))
        {
            ctx.Msg($"SUPERHATCH B: không tìm thấy block '{name}'.");
            return CommandResult.Continue;
        }

        _blockName = name;
        return BeginPick(ctx, SourceKind.Block);
    }

    private CommandResult BeginPick(CommandContext ctx, SourceKind source)
    {
        _source = source;
        _step = Step.PickPoint;
        RubberBandFrom = null;
        Prompt = "Chỉ điểm bên trong vùng kín (SUPERHATCH):";
        ctx.Msg($"SUPERHATCH {_source} — chỉ điểm trong biên kín.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Text is refused at this step, and the command stays open waiting for a point.
    /// </summary>
    private CommandResult HandlePickPointText(string input, CommandContext ctx)
    {
        ctx.Msg("SUPERHATCH: chỉ điểm bên trong vùng kín (không nhập chữ ở bước này).");
        return CommandResult.Continue;
    }

    private CommandResult CreateFromPick(Vec2 point, CommandContext ctx)
    {
        // The search limit passed to the detector scales with the camera scale and is floored at
        // 1e-6, so it is never zero or negative. A scale of 0.5 gives 4.
        var maxSegment = Math.Max(ctx.Camera.Scale * 8, 1e-6);
        // If no boundary is found, the command stays at the pick step so the user can pick again.
        if (!BoundaryDetector.TryDetect(ctx.Document, point, maxSegment, out var boundary, null))
        {
            ctx.Msg("SUPERHATCH: không tìm thấy biên kín quanh điểm.");
            return CommandResult.Continue;
        }

        // For a Block source, _blockName is always set by HandleBlockName before picking starts,
        // so the tag includes the name.
        var tag = FormatSourceTag(_source, _blockName);
        var hatch = NewSolidHatch(ctx.Document, boundary, tag);
        StoreSourceOnDocument(ctx.Document, hatch.Id, tag);

        // Colour and linetype are applied before AddWithUndo, so the hatch is already styled when
        // it enters the document.
        ColorCommand.ApplyCurrentColor(hatch, ctx);
        LinetypeCommand.ApplyCurrentLinetype(hatch, ctx);

        ctx.AddWithUndo(hatch, Name);
        ctx.Msg($"SUPERHATCH {tag} — SOLID, {hatch.Boundary.Count} đỉnh.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// The boundary is copied with ToList, so later changes to the caller's list do not reach the
    /// hatch. Layer and level come from the document's current ones.
    /// </summary>
    public static CadHatch NewSolidHatch(
        Document.ProjectDocument doc,
        IReadOnlyList<Vec2> boundary,
        string? sourceTag)
    {
        return new CadHatch
        {
            Boundary = boundary.ToList(),
            Pattern = "SOLID",
            SuperHatchSource = sourceTag,
            LayerId = doc.CurrentLayerId,
            LevelId = doc.ActiveLevelId,
        };
    }

    /// <summary>
    /// Indexer assignment replaces any existing entry for the same hatch id instead of throwing.
    /// </summary>
    public static void StoreSourceOnDocument(Document.ProjectDocument doc, Guid hatchId, string? sourceTag)
    {
        doc.SuperHatchSources[hatchId] = sourceTag;
    }

    /// <summary>
    /// Only Block includes a name. With a null name it yields just "Block:", which is also the
    /// fallback for any other value.
    /// </summary>
    public static string FormatSourceTag(SourceKind kind, string? blockName = null) =>
        kind switch
        {
            SourceKind.Block => "Block:" + blockName,
            SourceKind.Image => "Image",
            SourceKind.Xref => "Xref",
            SourceKind.Wipeout => "Wipeout",
            _ => "Block:"
        };

    /// <summary>
    /// Matching is case-insensitive on whole words after trimming: "img" gives Image and
    /// "externalreference" gives Xref. On failure kind is left as Block, but the return value is
    /// false.
    /// </summary>
    public static bool TryParseOption(string? input, out SourceKind kind)
    {
        kind = SourceKind.Block;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        if (t.Equals("I", StringComparison.OrdinalIgnoreCase)
            || t.Equals("IMAGE", StringComparison.OrdinalIgnoreCase)
            || t.Equals("IMG", StringComparison.OrdinalIgnoreCase))
        {
            kind = SourceKind.Image;
            return true;
        }

        if (t.Equals("B", StringComparison.OrdinalIgnoreCase)
            || t.Equals("BLOCK", StringComparison.OrdinalIgnoreCase))
        {
            kind = SourceKind.Block;
            return true;
        }

        if (t.Equals("X", StringComparison.OrdinalIgnoreCase)
            || t.Equals("XREF", StringComparison.OrdinalIgnoreCase)
            || t.Equals("EXTERNALREFERENCE", StringComparison.OrdinalIgnoreCase))
        {
            kind = SourceKind.Xref;
            return true;
        }

        if (t.Equals("W", StringComparison.OrdinalIgnoreCase)
            || t.Equals("WIPEOUT", StringComparison.OrdinalIgnoreCase))
        {
            kind = SourceKind.Wipeout;
            return true;
        }

        return false;
    }
}

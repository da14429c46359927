using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// XLIST — block reference / xref info. Picks (or pre-selects) a block reference
/// or xref and reports its nested entities, 1-based, with AutoCAD-style rows.
///
/// The geometry of an xref is not held in the document, so an xref reports
/// path + insertion + a "no geometry held" note, never invented nested entities.
/// </summary>
public sealed class XListCommand : CadCommandBase
{
    public override string Name => "XLIST";

    private CadBlockReference? _reference;

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chọn block reference / xref:";
        ctx.Msg("XLIST — thuộc tính đối tượng con trong block/xref (chọn reference rồi gõ số thứ tự).");
        // A pre-selected block reference or xref is used straight away; any other selection is
        // ignored and the prompt waits for a pick.
        if (ctx.Document.SelectedEntities().FirstOrDefault(e => e is CadBlockReference or CadXref) is { } preSelected)
            Accept(ctx, preSelected);
    }

    public override CommandResult OnPoint(Geometry.Vec2 point, CommandContext ctx)
    {
        var entity = ExpressToolSupport.Pick(ctx, point);
        if (entity is null)
        {
            ctx.Msg("XLIST: không có đối tượng tại điểm vừa chỉ.");
            return CommandResult.Continue;
        }
        return Accept(ctx, entity);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Empty text ends the command, the same as Enter.
        if (input.Length == 0) return OnEnter(ctx);
        if (_reference is null)
        {
            ctx.Msg("XLIST: chọn block reference trước (chỉ điểm trên bản vẽ).");
            return CommandResult.Continue;
        }
        // Parsed with the current culture; the range is checked later in ReportNested.
        if (!int.TryParse(input, out var index))
        {
            ctx.Msg("XLIST: gõ số thứ tự đối tượng con trong danh sách.");
            return CommandResult.Continue;
        }
        return ReportNested(ctx, _reference, index);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Run XLIST against one picked / pre-selected entity. Block references
    /// stay open for an index reply; xrefs and unsupported entities report.</summary>
    private CommandResult Accept(CommandContext ctx, Entity entity)
    {
        // Xrefs hold no nested geometry, so they are reported directly and the index prompt is not
        // kept open.
        if (entity is CadXref xref)
        {
            _reference = null;
            return ReportXref(ctx, xref);
        }
        if (entity is not CadBlockReference reference)
        {
            _reference = null;
            ctx.Msg($"XLIST: {entity.EntityType} không phải block reference hay xref. Dùng LISTPROPERTIES cho đối tượng thường.");
            return CommandResult.Continue;
        }
        // Without its definition, a reference has no nested entities to number, so the index
        // prompt is not kept open.
        if (!ctx.Document.Blocks.ContainsKey(reference.BlockName))
        {
            _reference = null;
            ctx.Msg($"XLIST: bản vẽ không có định nghĩa block '{reference.BlockName}' nên không đọc được đối tượng con.");
            return CommandResult.Continue;
        }
        _reference = reference;
        foreach (var line in FormatNestedList(ctx.Document, reference))
            ctx.Msg(line);
        Prompt = "Số thứ tự đối tượng con (Enter kết thúc):";
        return CommandResult.Continue;
    }

    /// <summary>One-line AutoCAD-style listing per nested entity (1-based), for tests.</summary>
    public static IReadOnlyList<string> FormatNestedList(ProjectDocument doc, CadBlockReference reference)
    {
        if (!doc.Blocks.TryGetValue(reference.BlockName, out var def))
            return [$"XLIST: bản vẽ không có định nghĩa block '{reference.BlockName}'."];
        if (def.Entities.Count == 0)
            return [$"XLIST: block '{def.Name}' rỗng, không có đối tượng con nào."];

        var lines = new List<string>();
        // The handle shown is the first 8 characters of the Guid's default string form.
        lines.Add($"XLIST — block '{def.Name}' handle={reference.Id.ToString()[..8]}: {def.Entities.Count} đối tượng con.");
        for (int i = 0; i < def.Entities.Count; i++)
            lines.Add($"  {i + 1}. {FormatNestedSummary(doc, def.Entities[i])}");
        return lines;
    }

    /// <summary>"Type — layer …, màu …, linetype …" for one nested entity.</summary>
    public static string FormatNestedSummary(ProjectDocument doc, Entity nested)
    {
        // An entity whose layer id matches no layer is shown as unknown rather than failing.
        var layerName = doc.Layers.FirstOrDefault(l => l.Id == nested.LayerId)?.Name ?? "(không rõ)";
        return $"{nested.EntityType} — layer {layerName}, " +
               $"màu {AciColor.Describe(nested.ColorIndex)}, linetype {nested.LinetypeName}";
    }

    /// <summary>Reply to an open XLIST prompt with a 1-based nested index. The block
    /// definition's entities are in-document, so this reports their properties directly.</summary>
    public static CommandResult ReportNested(CommandContext ctx, CadBlockReference reference, int index)
    {
        // The definition is looked up again because it may have been removed after the list was
        // shown.
        if (!ctx.Document.Blocks.TryGetValue(reference.BlockName, out var def))
        {
            ctx.Msg($"XLIST: bản vẽ không có định nghĩa block '{reference.BlockName}'.");
            return CommandResult.Continue;
        }
        // The index is 1-based: with 4 nested entities, 1 through 4 are valid and 4 maps to
        // Entities[3].
        if (index < 1 || index > def.Entities.Count)
        {
            ctx.Msg($"XLIST: số thứ tự phải từ 1 đến {def.Entities.Count}.");
            return CommandResult.Continue;
        }

        var nested = def.Entities[index - 1];
        ctx.Msg($"XLIST: đối tượng con {index}/{def.Entities.Count} trong block '{def.Name}' " +
                $"(reference handle={reference.Id.ToString()[..8]}).");
        foreach (var line in ListPropertiesCommand.Describe(nested, ctx.Document))
            ctx.Msg(line);
        ctx.Msg($"  Block chứa   = {def.Name}");
        // Extended data is dumped only when the nested entity has some, which keeps output short
        // for plain entities.
        if (ExpressXDataStore.Entries(nested.Id).Count > 0)
            XdListCommand.Dump(ctx, nested);
        return CommandResult.Continue;
    }

    /// <summary>List an xref's own (empty) nested-entity set honestly.</summary>
    public static CommandResult ReportXref(CommandContext ctx, CadXref xref)
    {
        ctx.Msg($"XLIST — xref '{xref.Path}' handle={xref.Id.ToString()[..8]}, " +
                $"chèn tại {ExpressToolSupport.FormatPoint(xref.Insertion)}.");
        ctx.Msg("XLIST: ZalleTia không nạp hình học của bản vẽ ngoài vào tài liệu nên không có đối tượng con để liệt kê.");
        ctx.Msg("XLIST: dùng XOPEN để mở bản vẽ ngoài rồi chạy XLIST/LISTPROPERTIES trong đó.");
        return CommandResult.Continue;
    }
}

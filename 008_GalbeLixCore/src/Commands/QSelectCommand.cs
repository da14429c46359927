/*
 * Runs an interactive two-step quick selection. The first input is a built-in entity kind, a kind
 * registered in EntityKindRegistry, or a KEY=VALUE filter expression. The second input is a layer
 * name, or Enter for every layer. Filter expressions skip the layer step: the filter engines do
 * the selecting and counting and the command completes at once. Kind-based choices go through
 * SelectMatching, which clears the current selection and marks each match. The fields _step,
 * _kind, _customMatch and _customLabel carry the first answer into the second step, and Start
 * resets them.
 */
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

// ─────────────────────────────────────────────────────────────
//  QSELECT — chọn nhanh đối tượng theo loại và layer
// ─────────────────────────────────────────────────────────────

/// <summary>
/// <c>QSELECT</c> — chọn nhanh theo hai bước:
/// 1) loại: <c>LINE|PLINE|CIRCLE|ARC|TEXT|INSERT|HATCH|ALL|&lt;tên từ registry&gt;</c> hoặc điều kiện
///    <c>KHÓA=GIÁ TRỊ</c> (<see cref="SelectionFilterParser"/>);
/// 2) tên layer cụ thể hoặc Enter để chọn mọi layer.
/// Dùng <see cref="EntityKindRegistry"/> cho keyword registry.
/// </summary>
public sealed class QSelectCommand : CadCommandBase
{
    public override string Name => "QSELECT";

    /// <summary>
    /// Decides what OnText and OnEnter do with the next input: EntityType reads the kind or filter,
    /// and LayerName reads the layer.
    /// </summary>
    private Step _step;
    /// <summary>
    /// Stays null until a kind is chosen; ApplyWithLayer cancels and OnEnter keeps waiting while it
    /// is null.
    /// </summary>
    private QSelectEntityKind? _kind;
    /// <summary>
    /// When set, this predicate from the registry replaces the kind test in SelectMatching, and
    /// _kind is then ignored for matching.
    /// </summary>
    private Func<Entities.Entity, bool>? _customMatch;
    private string _customLabel = "";

    /// <summary>
    /// Resets every piece of step state so a new run starts at the type step with no matcher left
    /// from an earlier run. Registry keywords are spliced into the prompt, so registered WALL and
    /// COLUMN give "...HATCH/WALL/COLUMN/ALL]".
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _step = Step.EntityType;
        _kind = null;
        _customMatch = null;
        _customLabel = "";
        var kinds = EntityKindRegistry.Keywords();
        var extra = kinds.Count > 0 ? "/" + string.Join("/", kinds) : "";
        Prompt = "Loại đối tượng [LINE/PLINE/CIRCLE/ARC/TEXT/INSERT/HATCH" + extra + "/ALL] hoặc điều kiện KHÓA=GIÁ TRỊ:";
        ctx.Msg("QSELECT — chọn nhanh theo loại và layer; hoặc gõ điều kiện TYPE= LAYER= COLOR= LTYPE= LWEIGHT= PROP=TÊN=GIÁ TRỊ (dùng != để lọc ngược, SCOPE=TAP để lọc trong tập đang chọn, ngoặc tròn để gom nhóm: (TYPE=WALL HOAC TYPE=COLUMN) VA LAYER=TRUC-A)");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();

        switch (_step)
        {
            // Typed blank text keeps waiting here; only OnEnter turns an empty answer at this step
            // into ALL.
            case Step.EntityType:
                if (string.IsNullOrEmpty(input))
                {
                    return CommandResult.Continue;
                }
                return ParseEntityType(input, ctx);

            // Blank text at the layer step reaches ApplyWithLayer and selects across every layer.
            case Step.LayerName:
                return ApplyWithLayer(input, ctx);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // ENTER at type → default ALL.
        if (_step == Step.EntityType)
        {
            _kind = QSelectEntityKind.All;
            _step = Step.LayerName;
            Prompt = "Tên layer (Enter = mọi layer):";
            return CommandResult.Continue;
        }
        // ENTER at layer → apply with no layer filter.
        if (_step == Step.LayerName && _kind != null)
            return ApplySelect(ctx, _kind.Value, null, _customMatch, _customLabel);
        // Reached when the layer step has no kind recorded, so the command stays open instead of
        // selecting.
        return CommandResult.Continue;
    }

    /// <summary>
    /// Any input containing '=' goes to a filter parser and ends the command in one step, with no
    /// layer prompt. A parse error keeps the command at the type step so the user can retype.
    /// </summary>
    private CommandResult ParseEntityType(string input, CommandContext ctx)
    {
        // Multi-filter syntax: any input that contains '=' is treated as a
        // filter list. Short-keyword paths stay intact.
        if (input.Contains('='))
        {
            // Grouped syntax takes priority — detect via GroupedSelectionFilter.HasGroup.
            if (GroupedSelectionFilter.HasGroup(input))
            {
                if (!GroupedSelectionFilter.TryParse(input, ctx.Document, Name, out var expr, out var scope, out var err))
                {
                    // Uses the parser's own message when it gives one, and a generic one
                    // otherwise.
                    ctx.Msg(err ?? $"{Name}: điều kiện không hợp lệ.");
                    return CommandResult.Continue;
                }
                // Single group → use the flat filter-set path.
                if (expr.Groups.Count != 1)
                    return ApplySelectGrouped(ctx, expr, scope);
                return ApplySelectSet(ctx, expr.Groups[0], scope);
            }
            if (!SelectionFilterParser.TryParse(input, ctx.Document, Name, out var filterSet, out var scopeFlat, out var errFlat))
            {
                ctx.Msg(errFlat ?? $"{Name}: điều kiện không hợp lệ.");
                return CommandResult.Continue;
            }
            return ApplySelectSet(ctx, filterSet, scopeFlat);
        }

        // Check if it's a custom registry entry before falling back to
        // the built-in kind enum.
        if (!TryParseEntityKind(input, out var kind))
        {
            // Registry keys are looked up only after TryParseEntityKind rejects the input, so a
            // registered key that equals a built-in alias such as "C" or "L" selects the built-in
            // kind instead.
            if (EntityKindRegistry.TryGet(ctx.Document, input, out var customFn))
            {
                _customMatch = customFn;
                // The uppercased key, for example "wall" becoming "WALL", is what ApplySelect
                // prints in place of the kind name.
                _customLabel = input.Trim().ToUpperInvariant();
                // The kind only has to be non-null so that OnEnter and ApplyWithLayer go on to
                // ApplySelect.
                _kind = QSelectEntityKind.All; // bypassed by customMatch for selection
                _step = Step.LayerName;
                Prompt = "Tên layer (Enter = mọi layer):";
                return CommandResult.Continue;
            }
            var probeKinds = EntityKindRegistry.Keywords();
            var probeExtra = probeKinds.Count > 0 ? ", " + string.Join(", ", probeKinds) : "";
            ctx.Msg($"QSELECT: dùng LINE, PLINE, CIRCLE, ARC, TEXT, INSERT, HATCH{probeExtra}, ALL hoặc điều kiện dạng KHÓA=GIÁ TRỊ (TYPE, LAYER, COLOR, LTYPE, LWEIGHT, PROP).");
            return CommandResult.Continue;
        }

        _customMatch = null;
        _customLabel = "";
        _kind = kind;
        _step = Step.LayerName;
        Prompt = "Tên layer (Enter = mọi layer):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Layer names are compared case-insensitively, and the match then uses the layer's Id. An
    /// unknown name prints a message and stays at this step for another try.
    /// </summary>
    private CommandResult ApplyWithLayer(string layerName, CommandContext ctx)
    {
        if (_kind == null)
            return CommandResult.Cancelled;

        if (string.IsNullOrEmpty(layerName))
            return ApplySelect(ctx, _kind.Value, null, _customMatch, _customLabel);

        var layer = ctx.Document.Layers.FirstOrDefault(l =>
            string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        if (layer == null)
        {
            ctx.Msg($"QSELECT: không thấy layer '{layerName}'.");
            return CommandResult.Continue;
        }

        return ApplySelect(ctx, _kind.Value, layer.Id, _customMatch, _customLabel);
    }

    // ── Shared implementation ───────────────────────────────

    /// <summary>Parse một token loại đối tượng.</summary>
    public static bool TryParseEntityKind(string? input, out QSelectEntityKind kind)
    {
        // Blank input counts as a successful parse to All, which is also the value left in kind
        // when parsing fails.
        kind = QSelectEntityKind.All;
        if (string.IsNullOrWhiteSpace(input))
            return true; // ENTER → All

        // Several aliases share one kind: "T" and "MTEXT" both give Text, "BLOCK" and "I" give
        // Insert, and "C" means Circle here.
        switch (input.Trim().ToUpperInvariant())
        {
            case "ALL" or "*" or "A":
                kind = QSelectEntityKind.All;
                return true;
            case "LINE" or "L":
                kind = QSelectEntityKind.Line;
                return true;
            case "PLINE" or "PL" or "POLYLINE":
                kind = QSelectEntityKind.Pline;
                return true;
            case "CIRCLE" or "C":
                kind = QSelectEntityKind.Circle;
                return true;
            case "ARC":
                kind = QSelectEntityKind.Arc;
                return true;
            case "TEXT" or "MTEXT" or "T":
                kind = QSelectEntityKind.Text;
                return true;
            case "BLOCK" or "INSERT" or "I":
                kind = QSelectEntityKind.Insert;
                return true;
            case "HATCH" or "H":
                kind = QSelectEntityKind.Hatch;
                return true;
            default:
                return false;
        }
    }

    /// <summary>True khi entity khớp filter (All hoặc đúng loại).</summary>
    public static bool MatchesEntityType(Entity entity, QSelectEntityKind kind)
    {
        // The checks use `is`, so an entity whose type derives from one of these classes also
        // matches that kind.
        if (kind == QSelectEntityKind.All) return true;
        return kind switch
        {
            QSelectEntityKind.Line   => entity is CadLine,
            QSelectEntityKind.Pline  => entity is CadPolyline,
            QSelectEntityKind.Circle => entity is CadCircle,
            QSelectEntityKind.Arc    => entity is CadArc,
            QSelectEntityKind.Text   => entity is CadText,
            QSelectEntityKind.Insert => entity is CadBlockReference,
            QSelectEntityKind.Hatch  => entity is CadHatch,
            _ => false,
        };
    }

    /// <summary>
    /// Thực thi QSELECT trực tiếp (test/headless) — reuse logic interactive.
    /// <paramref name="layerId"/> null = mọi layer.
    /// </summary>
    public static int SelectMatching(
        Document.ProjectDocument doc,
        QSelectEntityKind kind,
        Guid? layerId)
        => SelectMatching(doc, kind, layerId, null);

    /// <summary>
    /// Clears the whole selection first, so the result replaces any earlier selection rather than
    /// adding to it. For each active entity, it skips those that are not selectable, then those on
    /// another layer, and only then applies the type or custom test. It returns how many entities
    /// it marked.
    /// </summary>
    public static int SelectMatching(
        Document.ProjectDocument doc,
        QSelectEntityKind kind,
        Guid? layerId,
        Func<Entities.Entity, bool>? customMatch)
    {
        doc.ClearSelection();
        var count = 0;
        foreach (var e in doc.ActiveEntities)
        {
            // Skip non-selectable entities.
            if (!SelectionFilterEngine.IsSelectable(doc, e)) continue;
            if (layerId.HasValue && e.LayerId != layerId.Value) continue;
            // A custom matcher takes the place of the kind test completely, so the kind passed in
            // is ignored.
            if (customMatch != null)
            {
                if (!customMatch(e)) continue;
            }
            else if (!MatchesEntityType(e, kind)) continue;
            e.IsSelected = true;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Overload for callers with no registry matcher; the kind alone decides what matches.
    /// </summary>
    public static CommandResult ApplySelect(
        CommandContext ctx,
        QSelectEntityKind kind,
        Guid? layerId)
        => ApplySelect(ctx, kind, layerId, null, "");

    public static CommandResult ApplySelect(
        CommandContext ctx,
        QSelectEntityKind kind,
        Guid? layerId,
        Func<Entities.Entity, bool>? customMatch,
        string customLabel)
    {
        var count = SelectMatching(ctx.Document, kind, layerId, customMatch);
        // The layer name is looked up again by Id only for the message; a null Id is shown as
        // every layer.
        var layerName = layerId.HasValue
            ? ctx.Document.Layers.First(l => l.Id == layerId.Value).Name
            : "mọi layer";
        // A custom label wins only when a matcher is present and the label is non-empty. Otherwise
        // All shows as "ALL" and other kinds as the uppercased enum name, so Pline prints "PLINE".
        var kindLabel = (customMatch != null && customLabel.Length > 0)
            ? customLabel : kind == QSelectEntityKind.All ? "ALL" : kind.ToString().ToUpperInvariant();
        ctx.Msg($"QSELECT: {count} đối tượng ({kindLabel}, {layerName}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Apply the query-language filter set and report the number of
    /// selected entities. Empty match set is a successful completion.
    /// </summary>
    public static CommandResult ApplySelectSet(
        CommandContext ctx,
        SelectionFilterSet set,
        SelectionFilterScope scope)
    {
        // The engine applies the scope and counts the matches, and the command completes even when
        // the count is zero.
        var count = SelectionFilterEngine.Select(ctx.Document, set, scope);
        ctx.Msg($"QSELECT: {count} đối tượng ({set.Describe()}, {SelectionFilterEngine.DescribeScope(scope)}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Apply a grouped filter expression.
    /// </summary>
    public static CommandResult ApplySelectGrouped(
        CommandContext ctx,
        GroupedSelectionFilter expr,
        SelectionFilterScope scope)
    {
        // Used for expressions with zero or several groups; the description in the message comes
        // from the whole expression.
        var count = GroupedSelectionFilter.Select(ctx.Document, expr, scope);
        ctx.Msg($"QSELECT: {count} đối tượng ({expr.Describe()}, {SelectionFilterEngine.DescribeScope(scope)}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Only two steps exist, because filter expressions finish from the first one.
    /// </summary>
    private enum Step
    {
        EntityType,
        LayerName,
    }
}

/*
 * Makes one existing entity the template for drawing a new one. The template's layer, color,
 * lineweight, transparency and linetype become the current settings, and the draw command matching
 * its type is then chained. The template comes from the current selection when exactly one entity
 * is selected at start or on Enter. Otherwise it comes from a click hit-tested within a tolerance
 * scaled by the camera. Every path ends in TryChainFromTemplate, which applies the properties
 * first, even when the type has no matching draw command.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System.Linq;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD ADDSELECTED — select one template, then pick/snap to add a new object of the same type
/// with matching properties (layer, color, linetype, lineweight, transparency).
/// </summary>
public sealed class AddSelectedCommand : CadCommandBase
{
    public override string Name => "ADDSELECTED";

    public override void Start(CommandContext ctx)
    {
        // A single preselected entity skips the prompt. With several selected the command warns,
        // then falls through to the prompt and waits for a click.
        var selected = ctx.Document.SelectedEntities().ToList();
        if (selected.Count == 1)
        {
            TryChainFromTemplate(ctx, selected[0]);
            return;
        }

        if (selected.Count > 1)
        {
            ctx.Msg("ADDSELECTED: chọn một đối tượng mẫu.");
        }

        Prompt = "Chọn đối tượng mẫu:";
        ctx.Msg("ADDSELECTED — vẽ đối tượng cùng loại với thuộc tính khớp");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The hit tolerance is eight times Camera.Scale, so it follows the view. For example,
        // Scale 0.5 gives a tolerance of 4. A miss returns Continue, so the user can click again.
        double tol = ctx.Camera.Scale * 8;
        var e = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false, false, false);
        if (e == null)
            return CommandResult.Continue;

        return TryChainFromTemplate(ctx, e);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter accepts only a selection of exactly one entity. Both an empty selection and
        // several entities give a message and Continue, and clicking still works.
        var e = ctx.Document.SelectedEntities().FirstOrDefault();
        if (e == null)
        {
            ctx.Msg("ADDSELECTED: chọn một đối tượng mẫu.");
            return CommandResult.Continue;
        }

        if (ctx.Document.SelectedEntities().Count() > 1)
        {
            ctx.Msg("ADDSELECTED: chọn một đối tượng mẫu.");
            return CommandResult.Continue;
        }

        return TryChainFromTemplate(ctx, e);
    }

    /// <summary>
    /// Type labels are taken from SelectSimilarCommand, so both commands name entity types the same
    /// way.
    /// </summary>
    public static string? GetEntityTypeLabel(Entity entity) =>
        SelectSimilarCommand.GetEntityTypeLabel(entity);

    /// <summary>Lệnh vẽ tiếp theo cho loại entity được hỗ trợ (null = không chain).</summary>
    public static string? GetDrawCommandName(Entity entity) => entity switch
    {
        CadLine { } => "LINE",
        CadPolyline { } => "PLINE",
        CadCircle { } => "CIRCLE",
        CadArc { } => "ARC",
        CadText { } => "TEXT",
        CadEllipse { } => "ELLIPSE",
        CadPoint { } => "POINT",
        CadSpline { } => "SPLINE",
        CadRay { } => "RAY",
        CadXline { } => "XLINE",
        CadMline { } => "MLINE",
        CadHatch { } => "HATCH",
        CadBlockReference { } => "INSERT",
        CadLeader { } => "LEADER",
        CadMLeader { } => "MLEADER",
        CadTolerance { } => "TOLERANCE",
        CadTable { } => "TABLE",
        CadField { } => "FIELD",
        CadAttributeDef { } => "ATTDEF",
        CadDimension { } => "DIMLINEAR",
        _ => null
    };

    /// <summary>
    /// Writes the template's style into the current settings before any new entity exists, so the
    /// chained draw command uses it.
    /// </summary>
    public static void ApplyTemplateProperties(CommandContext ctx, Entity template)
    {
        ctx.Document.CurrentLayerId = template.LayerId;
        ctx.Settings.CurrentColorIndex = template.ColorIndex;
        ctx.Settings.CurrentLineweight = template.LineweightMm;
        ctx.Settings.CurrentTransparency = template.Transparency;
        // The defaults are ensured before the Contains lookup below, so the lookup runs against a
        // table that has them.
        ctx.Document.Linetypes.EnsureDefaults();

        // A null or empty name, or one that LaByLayer accepts, becomes BYLAYER. BYBLOCK matches in
        // any letter case. A name in the document's linetype table becomes current. Any other name
        // leaves CeLtype as it was.
        var lt = (template.LinetypeName ?? "").Trim();
        if (lt.Length == 0 || GalbeLix.Core.Document.LinetypeLibrary.LaByLayer(lt))
        {
            ctx.Settings.CeLtype = "BYLAYER";
        }
        else if (lt.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Settings.CeLtype = "BYBLOCK";
        }
        else if (ctx.Document.Linetypes.Contains(lt))
        {
            ctx.Document.Linetypes.SetCurrent(lt);
            ctx.Settings.CeLtype = ctx.Document.Linetypes.GetEffectiveCurrentName();
        }
    }

    /// <summary>
    /// Properties are applied before the type check, so an unsupported template still changes the
    /// current settings and then ends with Completed. Without a command runner, the draw command is
    /// only named in a message. Otherwise the current command completes and the draw command is
    /// chained.
    /// </summary>
    public static CommandResult TryChainFromTemplate(CommandContext ctx, Entity template)
    {
        ApplyTemplateProperties(ctx, template);

        var typeLabel = GetEntityTypeLabel(template);
        var drawCommand = GetDrawCommandName(template);

        if (drawCommand == null)
        {
            ctx.Msg($"ADDSELECTED: không hỗ trợ loại {typeLabel}.");
            return CommandResult.Completed;
        }

        if (ctx.Commands == null)
        {
            ctx.Msg($"ADDSELECTED: chạy lệnh {drawCommand}");
            return CommandResult.Completed;
        }

        ctx.Commands.CompleteAndChain(drawCommand, ctx);

        // The layer name is used only for the message. A LayerId missing from the table is shown
        // as "?".
        var layerName = ctx.Document.Layers.FirstOrDefault(l => l.Id == template.LayerId)?.Name ?? "?";
        ctx.Msg($"ADDSELECTED: {typeLabel} layer '{layerName}' → {drawCommand}.");
        return CommandResult.Chained;
    }
}

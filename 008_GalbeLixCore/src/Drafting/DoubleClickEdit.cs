/*
 * Chooses the command name to run when an entity is double-clicked, or null when none applies.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Drafting;

public static class DoubleClickEdit
{
    public static string? CommandFor(Entity entity, ProjectDocument doc)
    {
        // With a document, a block reference that ThuocTinhBanChen reports as having editable
        // attributes goes to EATTEDIT before the type-only rules are tried.
        if (entity is CadBlockReference reference && ThuocTinhBanChen.CoThuocTinhSuaDuoc(doc, reference))
        {
            return "EATTEDIT";
        }
        return CommandFor(entity);
    }

    /// <summary>
    /// The arms are tried in order: multiline text must come before the general text arm, and a
    /// reference with attribute values must come before the BEDIT fallback.
    /// </summary>
    public static string? CommandFor(Entity entity) => entity switch
    {
        CadText t when t.IsMultiline => "MTEDIT",
        CadText or CadAttributeDef => "DDEDIT",
        CadHatch => "HATCHEDIT",
        CadDimension => "DIMEDIT",
        CadPolyline => "PEDIT",
        CadBlockReference { AttributeValues: { Count: > 0 } } => "EATTEDIT",
        CadBlockReference => "BEDIT",
        CadTable => "TABLEDIT",
        CadMLeader or CadLeader => "MLEADEREDIT",
        CadSpline => "SPLINEDIT",
        CadMline => "MLEDIT",
        CadXref => "REFEDIT",
        CadImageReference => "IMAGEADJUST",
        _ => null,
    };
}

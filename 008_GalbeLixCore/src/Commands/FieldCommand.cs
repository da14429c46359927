/*
 * Inserts one CadField in two steps: text chooses the kind, then a point places it. _kind stays
 * null until a kind is accepted, and after that any further text is refused. The field is
 * refreshed against the document before AddNewWithUndo, so CachedText is already filled when the
 * message reports it.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>FIELD: chèn một field (Date / Filename / ObjectCount) tại điểm chỉ; giá trị tính ngay, UPDATEFIELD làm mới.</summary>
public sealed class FieldCommand : CadCommandBase
{
    private FieldKind? _kind;

    public override string Name => "FIELD";

    public override void Start(CommandContext ctx)
    {
        _kind = null;
        Prompt = "Loại field [D=Date/F=Filename/O=ObjectCount] <D>:";
        ctx.Msg("FIELD — chèn giá trị động");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_kind != null)
        {
            ctx.Msg("FIELD: chỉ điểm đặt field.");
            return CommandResult.Continue;
        }
        FieldKind? k = (text ?? "").Trim().ToUpperInvariant() switch
        {
            "" or "D" or "DATE" => FieldKind.Date,
            "F" or "FILENAME" => FieldKind.Filename,
            "O" or "OBJECTCOUNT" => FieldKind.ObjectCount,
            _ => null,
        };
        if (k == null)
        {
            ctx.Msg("FIELD: gõ D, F hoặc O.");
            return CommandResult.Continue;
        }
        _kind = k;
        Prompt = "Điểm đặt field:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Before a kind is chosen, Enter acts as empty text and picks Date. After that, Enter cancels
    /// without placing anything.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => _kind == null ? OnText("", ctx) : CommandResult.Cancelled;

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Clicking before answering the kind prompt places a Date field.
        _kind ??= FieldKind.Date;
        // A non-positive TextSize falls back to a height of 250.
        var field = new CadField { Position = point, Kind = _kind.Value, Height = ctx.Settings.TextSize > 0 ? ctx.Settings.TextSize : 250 };
        field.Refresh(ctx.Document, DateTime.Now);
        ctx.AddNewWithUndo(field, "FIELD");
        ctx.Msg($"FIELD: {field.Kind} = {field.CachedText}");
        return CommandResult.Completed;
    }
}

/*
 * Edits the text of one CadTable cell through the steps pick, row, column and text. _step holds
 * the current step, alongside the picked table and the chosen indices. Rows and columns are typed
 * 1-based and stored 0-based. ApplyEdit snapshots the table before and after the change and pushes
 * both snapshots to undo. TryPickTable is shared with TABLEEXPORT.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TABLEDIT — edit one cell of a CadTable (pick → row → col → text).
/// </summary>
public sealed class TableditCommand : CadCommandBase
{
    private enum Step { Pick, Row, Col, Text }

    private Step _step;
    private CadTable? _target;
    private int _row;
    private int _col;

    public override string Name => "TABLEDIT";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Pick;
        _target = null;
        Prompt = "Chọn CadTable:";
        ctx.Msg("TABLEDIT — sửa nội dung ô bảng (CadTable)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Pick)
            return CommandResult.Continue;

        CadTable? table = TryPickTable(point, ctx, out _);
        if (table == null)
            return CommandResult.Continue;

        _target = table;
        _step = Step.Row;
        Prompt = $"Hàng (1–{table.Rows}):";
        ctx.Msg($"TABLEDIT — bảng {table.Rows}×{table.Cols}.");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text typed before a table is picked is ignored.
        if (_target == null)
            return CommandResult.Continue;

        return _step switch
        {
            Step.Row => OnRow(text, ctx),
            Step.Col => OnCol(text, ctx),
            Step.Text => OnTextValue(text, ctx),
            _ => CommandResult.Continue,
        };
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Pick)
            return CommandResult.Cancelled;

        // Enter at the text step clears the cell by writing an empty string.
        if (_step == Step.Text && _target != null)
            return ApplyEdit(ctx, _target, _row, _col, "");

        return CommandResult.Continue;
    }

    private CommandResult OnRow(string text, CommandContext ctx)
    {
        if (_target == null)
            return CommandResult.Cancelled;

        if (!TryParseOneBasedIndex(text, _target.Rows, out _row))
        {
            ctx.Msg($"TABLEDIT: hàng phải là số nguyên 1–{_target.Rows}.");
            return CommandResult.Continue;
        }

        _step = Step.Col;
        Prompt = $"Cột (1–{_target.Cols}):";
        return CommandResult.Continue;
    }

    private CommandResult OnCol(string text, CommandContext ctx)
    {
        if (_target == null)
            return CommandResult.Cancelled;

        if (!TryParseOneBasedIndex(text, _target.Cols, out _col))
        {
            ctx.Msg($"TABLEDIT: cột phải là số nguyên 1–{_target.Cols}.");
            return CommandResult.Continue;
        }

        _step = Step.Text;
        string current = _target.GetCell(_row, _col);
        Prompt = $"Nội dung ô [{_row + 1},{_col + 1}] (hiện \"{current}\"):";
        return CommandResult.Continue;
    }

    private CommandResult OnTextValue(string text, CommandContext ctx)
    {
        if (_target == null)
            return CommandResult.Cancelled;
        return ApplyEdit(ctx, _target, _row, _col, text);
    }

    /// <summary>Shared pick: CadTable at world point.</summary>
    public static CadTable? TryPickTable(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance is 8 times the camera scale, so a scale of 0.5 gives 4.
        double tolerance = ctx.Camera.Scale * 8.0;
        Entity? entity = SelectionService.PickEntity(ctx.Document, point, tolerance,
            ctx.Settings, false, false, false);
        if (entity == null)
            return null;

        // The rejected flag separates the two null cases: false means nothing was hit, true means
        // a non-table entity was hit and a message was shown.
        if (entity is CadTable table)
            return table;

        ctx.Msg("TABLEDIT: chọn CadTable (TABLE).");
        rejected = true;
        return null;
    }

    public static bool TryParseOneBasedIndex(string input, int max, out int zeroBased)
    {
        zeroBased = 0;
        // The range is 1 to max inclusive: with max 4, "4" gives 3, while "5" and "0" fail.
        if (!int.TryParse(input.Trim(), out int one) || one < 1 || one > max)
            return false;
        zeroBased = one - 1;
        return true;
    }

    public static CommandResult ApplyEdit(CommandContext ctx, CadTable table, int row, int col, string newText)
    {
        // Clones taken before and after SetCell give the undo entry both states of the same table.
        CadTable oldCopy = (CadTable)table.CloneEntity();
        table.SetCell(row, col, newText);
        CadTable newCopy = (CadTable)table.CloneEntity();
        ctx.PushGeometryUndo(table, oldCopy, newCopy, "TABLEDIT");
        ctx.Msg($"TABLEDIT — ô [{row + 1},{col + 1}] = \"{newText}\".");
        return CommandResult.Completed;
    }
}

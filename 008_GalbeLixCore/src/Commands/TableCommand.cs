/*
 * Runs the TABLE command, which collects a column count, a row count and an insertion point, then
 * builds an undoable CadTable. OnText, OnEnter and OnPoint share the _phase state. Cols and Rows
 * take counts, and Enter there takes the defaults from settings. Insertion accepts a point or the
 * S, W and H keywords. Each keyword moves to its own phase, which returns to Insertion once a
 * value is given or Enter is pressed. ApplyTable checks the sizes, applies the current table style
 * and lineweight, and commits the table. The counts are written back as new defaults only when it
 * completes.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TABLE — insert a simple table (CadTable): rows, cols, cell width/height, one anchor point (top-left).
/// </summary>
public sealed class TableCommand : CadCommandBase
{
    /// <summary>
    /// Cols, Rows and Insertion are the main sequence; Style, Width and Height are side steps
    /// entered from Insertion.
    /// </summary>
    private enum Phase { Cols, Rows, Insertion, Style, Width, Height }

    private Phase _phase;
    private int _rows;
    private int _cols;
    private double _cellWidth;
    private double _cellHeight;

    public override string Name => "TABLE";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Cols;
        _rows = _cols = 0;
        // The width starts at 1000 on every run. Only W changes it, and it is not written back to
        // settings.
        _cellWidth = 1000.0;
        // Cao ô mặc định theo kiểu bảng hiện hành (Table Style).
        _cellHeight = ctx.Document.TableStyles.GetEffectiveRowHeightMm(500.0);
        RubberBandFrom = null;
        // Counts are asked for first, so input starts in numeric mode.
        ExpectsNumericText = true;
        ExpectsFreeText = false;
        ctx.Msg($"Kiểu bảng hiện hành: {ctx.Document.TableStyles.EnsureCurrent().Name}  Rộng ô: {_cellWidth:0.###}  Cao ô: {_cellHeight:0.###}");
        Prompt = $"Số cột <{ctx.Settings.TableColsMacDinh}>:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return OnEnter(ctx);

        // The upper-cased copy is used only for the keyword checks at Insertion; counts and style
        // names use the raw text.
        string upper = raw.ToUpperInvariant();

        switch (_phase)
        {
            case Phase.Cols:
                // TryParseCount writes 0 to _cols on failure, so an invalid entry leaves the count
                // at 0 until a valid entry or Enter replaces it.
                if (!TryParseCount(raw, out _cols))
                {
                    ctx.Msg("TABLE: số cột phải là số nguyên ≥ 1.");
                    return CommandResult.Continue;
                }
                return HoiHang(ctx);

            case Phase.Rows:
                if (!TryParseCount(raw, out _rows))
                {
                    ctx.Msg("TABLE: số hàng phải là số nguyên ≥ 1.");
                    return CommandResult.Continue;
                }
                return HoiDiemChen();

            case Phase.Insertion:
                // Only these keywords are read as text here; the insertion point itself must
                // arrive through OnPoint.
                if (upper == "S" || upper == "STYLE")
                {
                    _phase = Phase.Style;
                    ExpectsFreeText = true;
                    ExpectsNumericText = false;
                    Prompt = "Tên kiểu bảng <" + ctx.Document.TableStyles.EnsureCurrent().Name + ">:";
                    return CommandResult.Continue;
                }
                if (upper == "W" || upper == "WIDTH")
                {
                    _phase = Phase.Width;
                    ExpectsNumericText = true;
                    Prompt = $"Bề rộng ô <{_cellWidth:0.###}>:";
                    return CommandResult.Continue;
                }
                if (upper == "H" || upper == "HEIGHT")
                {
                    _phase = Phase.Height;
                    ExpectsNumericText = true;
                    Prompt = $"Chiều cao ô <{_cellHeight:0.###}>:";
                    return CommandResult.Continue;
                }
                ctx.Msg("TABLE: chỉ một điểm chèn, hoặc S / W / H.");
                return CommandResult.Continue;

            case Phase.Style:
            {
                var lib = ctx.Document.TableStyles;
                // The standard style is made to exist before the name lookup.
                lib.EnsureStandard();
                if (!lib.SetCurrent(raw))
                {
                    ctx.Msg("TABLE: không có kiểu bảng '" + raw + "'.");
                    return CommandResult.Continue;
                }
                // Recomputes the height from the newly current style the same way Start does,
                // which replaces any height typed earlier with H.
                _cellHeight = lib.GetEffectiveRowHeightMm(500.0);
                ctx.Msg("TABLE: kiểu bảng = " + lib.EnsureCurrent().Name + ".");
                return HoiDiemChen();
            }

            case Phase.Width:
                // Zero and negative values are rejected along with unparseable text, matching the
                // > 0 check in ApplyTable.
                if (!NumberInput.TryParse(raw, out double w) || w <= 0)
                {
                    ctx.Msg("TABLE: bề rộng ô phải là số dương.");
                    return CommandResult.Continue;
                }
                _cellWidth = w;
                return HoiDiemChen();

            case Phase.Height:
                if (!NumberInput.TryParse(raw, out double h) || h <= 0)
                {
                    ctx.Msg("TABLE: chiều cao ô phải là số dương.");
                    return CommandResult.Continue;
                }
                _cellHeight = h;
                return HoiDiemChen();
        }

        return CommandResult.Continue;
    }

    private CommandResult HoiHang(CommandContext ctx)
    {
        _phase = Phase.Rows;
        ExpectsNumericText = true;
        Prompt = $"Số hàng <{ctx.Settings.TableRowsMacDinh}>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiDiemChen()
    {
        _phase = Phase.Insertion;
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        Prompt = "Chỉ điểm chèn (góc trên-trái) hoặc [S=kiểu/W=rộng ô/H=cao ô]:";
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points are accepted only at Insertion. In any other phase the message depends on whether
        // a count or an option value is awaited.
        if (_phase != Phase.Insertion)
        {
            ctx.Msg(_phase is Phase.Cols or Phase.Rows
                ? "TABLE: bước này cần một số, không phải một điểm."
                : "TABLE: bước này cần giá trị cho tuỳ chọn vừa chọn.");
            return CommandResult.Continue;
        }
        CommandResult result = ApplyTable(ctx, point, _rows, _cols, _cellWidth, _cellHeight,
            ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        // Defaults are saved only on success, so a rejected table leaves the next run's default
        // counts unchanged.
        if (result == CommandResult.Completed)
        {
            ctx.Settings.TableColsMacDinh = _cols;
            ctx.Settings.TableRowsMacDinh = _rows;
        }
        return result;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Cols:
                _cols = ctx.Settings.TableColsMacDinh;
                return HoiHang(ctx);
            case Phase.Rows:
                _rows = ctx.Settings.TableRowsMacDinh;
                return HoiDiemChen();
            case Phase.Style:
            case Phase.Width:
            case Phase.Height:
                return HoiDiemChen();   // Enter = keep the current value
            default:
                // Enter at Insertion ends the command without creating a table.
                return CommandResult.Cancelled;
        }
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        // Uses int.TryParse in the current culture: "3" gives 3, while "0" and "-2" fail.
        if (!int.TryParse(input, out int value) || value < 1)
            return false;
        count = value;
        return true;
    }

    /// <summary>Build a table (no commit).</summary>
    public static CadTable NewTable(Vec2 insertion, int rows, int cols, double cellWidth,
        double cellHeight, Guid layerId, Guid levelId)
    {
        var table = new CadTable
        {
            Insertion = insertion,
            Rows = rows,
            Cols = cols,
            CellWidth = cellWidth,
            CellHeight = cellHeight,
            LayerId = layerId,
            LevelId = levelId,
        };
        table.EnsureCellCapacity();
        return table;
    }

    /// <summary>Create + commit an undoable table.</summary>
    public static CommandResult ApplyTable(CommandContext ctx, Vec2 insertion, int rows, int cols,
        double cellWidth, double cellHeight, Guid layerId, Guid levelId)
    {
        // Checked here as well as at the prompts, because callers of this public static method can
        // pass any values.
        if (rows < 1 || cols < 1)
        {
            ctx.Msg("TABLE: rows và cols phải ≥ 1.");
            return CommandResult.Cancelled;
        }
        if (cellWidth <= 0 || cellHeight <= 0)
        {
            ctx.Msg("TABLE: CellWidth/CellHeight phải > 0.");
            return CommandResult.Cancelled;
        }

        var table = NewTable(insertion, rows, cols, cellWidth, cellHeight, layerId, levelId);
        // Apply the current table style to the new entity before commit.
        TableStyleCommand.ApplyCurrentStyle(table, ctx);
        // Title and header rows depend on the row count: 3 or more rows get both, 2 rows get only
        // a header, and 1 row gets neither.
        table.HasTitleRow = rows >= 3;
        table.HasHeaderRow = rows >= 2;
        // Sets the requested height again after the style is applied, so the value chosen in the
        // command stands even if applying the style changed it.
        table.CellHeight = cellHeight;
        // Stamp the current lineweight onto the new entity.
        LweightCommand.ApplyCurrentLineweight(table, ctx);
        // Adds the table with an undo entry labelled TABLE; the validation failures above return
        // before anything is added.
        ctx.AddWithUndo(table, "TABLE");
        ctx.Msg($"TABLE — {cols} cột × {rows} hàng, ô {cellWidth:0.###}×{cellHeight:0.###} mm.");
        return CommandResult.Completed;
    }
}

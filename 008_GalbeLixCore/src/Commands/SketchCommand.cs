/*
 * Collects freehand strokes from point events and writes them into the document, using one undo
 * group for each record. The command starts in an increment prompt. After that, _penDown switches
 * between adding points to _current and waiting for a pen-down point. The P, C and E keywords move
 * points between _current and _finished, and LockCurrent is the only place a stroke enters
 * _finished, which happens only when it has at least two points. Record turns _finished into
 * polylines or separate lines depending on SKPOLY and then empties it. PreviewAt draws the stroke
 * in progress up to the cursor.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

/// <summary>
/// SKETCH — freehand sketching recorded as polylines or separate lines.
/// After prompting for the record increment, the first point puts the pen down; further points are kept
/// once they lie at least the increment away from the previous one. P lifts the pen, E erases the stroke
/// in progress, C continues the last stroke, R records, X records and ends, Q discards. Each record is a
/// single undo group; SKPOLY chooses between polylines and separate lines.
/// </summary>
public sealed class SketchCommand : CadCommandBase
{
    /// <summary>
    /// Only an initial value, because Start replaces it with the increment stored in the settings.
    /// </summary>
    public const double DefaultIncrement = 0.1;

    /// <summary>
    /// _finished holds locked strokes of two or more points waiting for Record. _current is the
    /// stroke in progress and may hold zero or one point.
    /// </summary>
    private readonly List<List<Vec2>> _finished = new();
    private List<Vec2> _current = new();
    private double _increment = DefaultIncrement;
    private bool _promptingIncrement;
    private bool _penDown;

    public override string Name => "SKETCH";

    /// <summary>Completed strokes still waiting on the confirming record (plus the one in progress).</summary>
    public int SoNetChuaGhi => _finished.Count + (_current.Count >= 2 ? 1 : 0);

    /// <summary>Record increment in effect (SKETCHINC).</summary>
    public double BuocGhi => _increment;

    /// <summary>
    /// True from the first point of a stroke until P, E, a record or a cancel. C also sets it when
    /// it reopens a stroke.
    /// </summary>
    public bool ButDangHa => _penDown;

    public override void Start(CommandContext ctx)
    {
        _finished.Clear();
        _current = new List<Vec2>();
        _penDown = false;
        // Read on every Start, so a SKETCHINC change applies to the next sketch.
        _increment = SketchincCommand.ResolveValue(ctx.Settings);
        _promptingIncrement = true;
        // Set only for the increment prompt. ExitIncrementMode clears it once drawing begins.
        ExpectsNumericText = true;
        RubberBandFrom = null;
        Prompt = "Bước ghi tối thiểu <" + FormatNumber(_increment) + ">:";
        ctx.Msg("SKETCH");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Picking a point while the increment prompt is open keeps the current increment and uses
        // the point as the pen-down point.
        if (_promptingIncrement)
            ExitIncrementMode();

        if (!_penDown)
        {
            _penDown = true;
            // Starts a fresh list, so strokes already locked in _finished are never appended to.
            _current = new List<Vec2> { point };
            RubberBandFrom = point;
            PromptPenState();
            return CommandResult.Continue;
        }

        // Keeps a point only if it is at least one increment away from the last kept point. With
        // an increment of 0.1 and the last point at (0,0), (0.05,0) is dropped and (0.1,0) is
        // kept. Dropped points leave RubberBandFrom where it was.
        if (_current.Count == 0 || Vec2.Distance(_current[^1], point) >= _increment)
        {
            _current.Add(point);
            RubberBandFrom = point;
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();

        if (_promptingIncrement)
        {
            if (t.Length == 0)
            {
                ExitIncrementMode();
                PromptPenState();
                return CommandResult.Continue;
            }

            // Zero or a negative value is rejected, and the increment prompt stays open.
            if (!NumberInput.TryParse(t, out double value) || value <= 0)
            {
                ctx.Msg("SKETCH: bước ghi phải là số > 0.");
                return CommandResult.Continue;
            }

            _increment = value;
            // Written to the shared setting, so SKETCHINC reports it and later sketches start with
            // it.
            ctx.Settings.SketchincValue = value;
            ExitIncrementMode();
            PromptPenState();
            ctx.Msg("SKETCH: bước ghi = " + FormatNumber(value));
            return CommandResult.Continue;
        }

        // At the drawing stage, empty text acts like Enter, which records and ends the command.
        if (t.Length == 0)
            return OnEnter(ctx);

        if (Keyword(t, "P", "PEN"))
        {
            if (_penDown)
            {
                // A stroke with a single point, from a pen-down with no movement, is dropped
                // silently here.
                LockCurrent();
                _penDown = false;
                RubberBandFrom = null;
                ctx.Msg("SKETCH: nhấc bút.");
            }
            else
            {
                // P cannot put the pen down. Only a picked point does that.
                ctx.Msg("SKETCH: chỉ điểm để hạ bút.");
            }
            PromptPenState();
            return CommandResult.Continue;
        }

        if (Keyword(t, "E", "ERASE"))
        {
            // E clears only the stroke in progress, and strokes already locked remain pending.
            if (_current.Count == 0)
            {
                ctx.Msg("SKETCH: chưa có nét nào đang vẽ để xóa.");
                return CommandResult.Continue;
            }
            _current = new List<Vec2>();
            _penDown = false;
            RubberBandFrom = null;
            PromptPenState();
            ctx.Msg("SKETCH: đã xóa nét đang vẽ.");
            ctx.Redraw();
            return CommandResult.Continue;
        }

        if (Keyword(t, "C", "CONNECT"))
        {
            // Locks the stroke in progress first and then reopens the last locked stroke. If the
            // current stroke has two or more points, the stroke reopened is that same one; if it
            // has one point, that point is lost.
            LockCurrent();
            if (_finished.Count == 0)
            {
                ctx.Msg("SKETCH: chưa có nét nào để nối tiếp.");
                PromptPenState();
                return CommandResult.Continue;
            }
            // The reopened list keeps its points, and new points are appended after its last
            // vertex.
            _current = _finished[^1];
            _finished.RemoveAt(_finished.Count - 1);
            _penDown = true;
            RubberBandFrom = _current[^1];
            PromptPenState();
            ctx.Msg("SKETCH: nối tiếp nét cuối.");
            return CommandResult.Continue;
        }

        if (Keyword(t, "R", "RECORD"))
            return Record(ctx, exit: false);

        if (Keyword(t, "X", "EXIT"))
            return Record(ctx, exit: true);

        if (Keyword(t, "Q", "QUIT"))
        {
            // Q runs the cancel path itself, discarding every pending stroke, and then reports
            // Cancelled.
            OnCancel(ctx);
            return CommandResult.Cancelled;
        }

        ctx.Msg("SKETCH: chỉ một điểm, hoặc P / E / C / R / X / Q.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_promptingIncrement)
        {
            ExitIncrementMode();
            PromptPenState();
            return CommandResult.Continue;
        }
        // Outside the increment prompt, Enter records all pending strokes and ends the command.
        return Record(ctx, exit: true);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Counted before clearing, so the message includes the stroke in progress when it has two
        // or more points.
        int pending = SoNetChuaGhi;
        _finished.Clear();
        _current = new List<Vec2>();
        _penDown = false;
        ctx.Msg(pending > 0 ? $"SKETCH: đã hủy — bỏ {pending} nét chưa ghi." : "SKETCH: đã hủy.");
        base.OnCancel(ctx);
    }

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // There is no preview while the pen is up. Otherwise the preview joins the kept points and
        // the cursor, so its last segment follows the cursor even when the cursor is closer than
        // one increment.
        if (!_penDown || _current.Count == 0)
            return Array.Empty<Entity>();
        CadPolyline rubber = new()
        {
            Vertices = _current.Concat(new[] { cursor }).ToList(),
            IsClosed = false,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId
        };
        return new Entity[] { rubber };
    }

    private void ExitIncrementMode()
    {
        _promptingIncrement = false;
        ExpectsNumericText = false;
    }

    private void PromptPenState()
    {
        Prompt = _penDown
            ? "Rê con trỏ, hoặc [P=nhấc bút/E=xóa nét đang vẽ/R=ghi/X=ghi và thoát/Q=bỏ]:"
            : "Chỉ điểm hạ bút hoặc [P=hạ bút/C=nối tiếp nét cuối/R=ghi/X=ghi và thoát/Q=bỏ]:";
    }

    /// <summary>Stores the drawn stroke if it traces at least one segment.</summary>
    private void LockCurrent()
    {
        // A new list always replaces _current, so the list added to _finished is not written to
        // again unless C reopens it.
        if (_current.Count >= 2)
            _finished.Add(_current);
        _current = new List<Vec2>();
    }

    private CommandResult Record(CommandContext ctx, bool exit)
    {
        LockCurrent();
        _penDown = false;
        RubberBandFrom = null;
        // When nothing is pending, R keeps the command running, while X or Enter ends it as
        // cancelled.
        if (_finished.Count == 0)
        {
            ctx.Msg("SKETCH: chưa phác được nét nào.");
            if (!exit)
            {
                PromptPenState();
                return CommandResult.Continue;
            }
            return CommandResult.Cancelled;
        }

        // An SKPOLY value of 1 gives one polyline per stroke, and any other value gives one line
        // per consecutive pair of points. For example, a four-point stroke becomes one polyline or
        // three lines.
        bool asPolylines = SkpolyCommand.ResolveCount(ctx.Settings) == 1;
        int added = 0;
        // EndGroup sits in finally, so the undo group closes even if adding an entity throws.
        ctx.Undo.BeginGroup();
        try
        {
            foreach (List<Vec2> stroke in _finished)
            {
                if (asPolylines)
                {
                    // The polyline gets a copy of the stroke's points and the current layer,
                    // level, color and linetype.
                    CadPolyline poly = new()
                    {
                        Vertices = stroke.ToList(),
                        IsClosed = false,
                        LayerId = ctx.Document.CurrentLayerId,
                        LevelId = ctx.Document.ActiveLevelId
                    };
                    ColorCommand.ApplyCurrentColor(poly, ctx);
                    LinetypeCommand.ApplyCurrentLinetype(poly, ctx);
                    ctx.AddWithUndo(poly, "SKETCH");
                    added++;
                    continue;
                }
                for (int i = 0; i < stroke.Count - 1; i++)
                {
                    CadLine line = new()
                    {
                        Start = stroke[i],
                        End = stroke[i + 1],
                        LayerId = ctx.Document.CurrentLayerId,
                        LevelId = ctx.Document.ActiveLevelId
                    };
                    ColorCommand.ApplyCurrentColor(line, ctx);
                    LinetypeCommand.ApplyCurrentLinetype(line, ctx);
                    ctx.AddWithUndo(line, "SKETCH");
                    added++;
                }
            }
        }
        finally
        {
            ctx.Undo.EndGroup("SKETCH");
        }
        // Reports the stroke and entity counts before _finished is cleared.
        ctx.Msg($"SKETCH: đã ghi {_finished.Count} nét ({added} đối tượng, {(asPolylines ? "đa tuyến" : "đoạn thẳng rời")}).");
        // Clearing after the write lets R continue drawing without adding these strokes again, and
        // a following C finds no stroke to reopen.
        _finished.Clear();
        if (!exit)
        {
            PromptPenState();
            return CommandResult.Continue;
        }
        return CommandResult.Completed;
    }

    /// <summary>
    /// Matches only the exact letter or the whole word, in any letter case, so "PE" matches neither
    /// P nor PEN.
    /// </summary>
    private static bool Keyword(string input, string letter, string word) =>
        input.Equals(letter, StringComparison.OrdinalIgnoreCase)
        || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prints at most four decimals in the invariant culture. For example, 0.1 becomes "0.1" and
    /// 0.123456 becomes "0.1235".
    /// </summary>
    private static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);
}

/*
 * Runs the CHAMFER command as a phase-driven state machine: typed options move _phase into a
 * number or letter question, whose answer is written to ctx.Settings before control returns to
 * picking the first line. Picks in the First and Second phases collect two lines, and the second
 * pick either bevels them through ApplyChamfer or, with Shift held, joins them at a corner through
 * ApplySquareCorner. Bevel distances come from KhoangVat, which reads the settings by either the
 * two-distance or the length-and-angle method. Once the polyline option is set, each pick goes to
 * FilletCommand.ApplyToPolyline instead. Values typed here stay in ctx.Settings after the command
 * ends.
 */
using System;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CHAMFER: vát mép hai nét hoặc cả polyline.
///
/// Phương pháp vát: theo hai khoảng a/b (D/DISTANCE) hoặc theo chiều dài c cộng góc (A/ANGLE);
/// E/METHOD đổi giữa hai cách. T/TRIM bật tắt cắt tỉa, M/MULTIPLE giữ lệnh, U/UNDO hoàn tác,
/// P/POLYLINE vát mọi đỉnh polyline. Shift-chọn nét 2 để khép góc nhọn.
/// </summary>
public sealed class ChamferCommand : CadCommandBase
{
    /// <summary>
    /// Current step; only First and Second accept picks, while every Ask* phase waits for typed
    /// text or Enter.
    /// </summary>
    private Phase _phase = Phase.First;
    /// <summary>
    /// Line taken at the first pick; it is used only when the second pick arrives and is cleared
    /// whenever PromptFirst runs.
    /// </summary>
    private CadLine? _first;
    /// <summary>
    /// Set by M; after a successful chamfer the command goes back to the first pick instead of
    /// finishing, and nothing but the next Start clears it.
    /// </summary>
    private bool _multiple;
    /// <summary>
    /// Set by P and cleared only by the next Start, so every later pick in First or Second is
    /// treated as a polyline pick.
    /// </summary>
    private bool _polylineMode;

    public override bool BoTapChonSanKhiBatDau => true;
    public override string Name => "CHAMFER";

    /// <summary>
    /// Resets all per-run state so no pick, mode or phase carries over from an earlier run, then
    /// reports the current trim and method settings.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _phase = Phase.First;
        _first = null;
        _multiple = false;
        _polylineMode = false;
        ExpectsNumericText = false;
        ctx.Msg($"CHAMFER — chế độ {CheDoTrim(ctx)}, {MoTaCachVat(ctx)}.");
        PromptFirst();
    }

    /// <summary>
    /// Angle method only when ChammodeCount is exactly 1; any other value means the two-distance
    /// method.
    /// </summary>
    private static bool TheoGoc(CommandContext ctx)
        => ctx.Settings.ChammodeCount == 1;

    /// <summary>
    /// TrimmodeCount 0 is reported as no trimming, any other value as trimming.
    /// </summary>
    private static string CheDoTrim(CommandContext ctx)
        => ctx.Settings.TrimmodeCount == 0 ? "không cắt tỉa" : "có cắt tỉa";

    private static string MoTaCachVat(CommandContext ctx)
        => TheoGoc(ctx)
            ? $"vát theo chiều dài {FilletCommand.Fmt(ctx.Settings.ChamfercValue)} " +
              $"và góc {FilletCommand.Fmt(ctx.Settings.ChamferdValue)} độ"
            : $"vát theo hai khoảng {FilletCommand.Fmt(ctx.Settings.ChamferaValue)} " +
              $"và {FilletCommand.Fmt(ctx.Settings.ChamferbValue)}";

    private static (double A, double B) KhoangVat(CommandContext ctx)
    {
        if (!TheoGoc(ctx))
            return (ctx.Settings.ChamferaValue, ctx.Settings.ChamferbValue);

        double dai = ctx.Settings.ChamfercValue;
        double goc = ctx.Settings.ChamferdValue * Math.PI / 180.0;
        return (dai, dai * Math.Tan(goc));
    }

    /// <summary>
    /// Returns to the first-line question and drops any half-made pair; this runs after each option
    /// and after each finished or failed chamfer.
    /// </summary>
    private void PromptFirst()
    {
        _phase = Phase.First;
        _first = null;
        ExpectsNumericText = false;
        Prompt = "Chọn nét 1 hoặc [U=hoàn tác/P=polyline/D=khoảng/A=góc/T=trim/E=phương pháp/M=nhiều]:";
    }

    /// <summary>
    /// Enter at a pick step ends the command. At a value question it resubmits the stored setting,
    /// so the shown default is kept. At the T or E question it keeps the current choice and reports
    /// it.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => _phase switch
    {
        Phase.First or Phase.Second => CommandResult.Completed,
        Phase.AskDist1  => NhanKhoang1(ctx, ctx.Settings.ChamferaValue),
        Phase.AskDist2  => NhanKhoang2(ctx, ctx.Settings.ChamferbValue),
        Phase.AskLength => NhanChieuDai(ctx, ctx.Settings.ChamfercValue),
        Phase.AskAngle  => NhanGoc(ctx, ctx.Settings.ChamferdValue),
        Phase.AskTrim   => ChotTrim(ctx),
        Phase.AskMethod => ChotPhuongPhap(ctx),
        _ => Back(),
    };

    private CommandResult Back()
    {
        PromptFirst();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Zero is accepted, a negative value is refused and the question stays open. On success
    /// distance a is stored and distance b is asked next.
    /// </summary>
    private CommandResult NhanKhoang1(CommandContext ctx, double d1)
    {
        if (d1 < 0)
        {
            ctx.Msg("CHAMFER: khoảng phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.ChamferaValue = d1;
        _phase = Phase.AskDist2;
        ExpectsNumericText = true;
        Prompt = "Khoảng vát thứ hai <" + FilletCommand.Fmt(ctx.Settings.ChamferbValue) + ">:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Storing b also switches the method to two distances (ChammodeCount 0), so entering D values
    /// makes that method active.
    /// </summary>
    private CommandResult NhanKhoang2(CommandContext ctx, double d2)
    {
        if (d2 < 0)
        {
            ctx.Msg("CHAMFER: khoảng phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.ChamferbValue = d2;
        ctx.Settings.ChammodeCount = 0;
        ctx.Msg($"CHAMFER: khoảng vát {FilletCommand.Fmt(ctx.Settings.ChamferaValue)} " +
                $"và {FilletCommand.Fmt(d2)}.");
        return Back();
    }

    /// <summary>
    /// Length must be positive; zero is refused here, which also catches unparsable text, since
    /// OnText passes 0 for it.
    /// </summary>
    private CommandResult NhanChieuDai(CommandContext ctx, double dai)
    {
        if (dai <= 0)
        {
            ctx.Msg("CHAMFER: chiều dài phải > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.ChamfercValue = dai;
        _phase = Phase.AskAngle;
        ExpectsNumericText = true;
        Prompt = "Góc vát so với nét 1 <" + FilletCommand.Fmt(ctx.Settings.ChamferdValue) + ">:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Both bounds are exclusive: 90 is refused because its tangent is unbounded, and 0 would give
    /// a zero second distance. A valid angle also switches the method to angle mode.
    /// </summary>
    private CommandResult NhanGoc(CommandContext ctx, double goc)
    {
        if (goc <= 0 || goc >= 90)
        {
            ctx.Msg("CHAMFER: góc phải trong khoảng 0–90 độ.");
            return CommandResult.Continue;
        }

        ctx.Settings.ChamferdValue = goc;
        ctx.Settings.ChammodeCount = 1;
        ctx.Msg($"CHAMFER: {MoTaCachVat(ctx)}.");
        return Back();
    }

    /// <summary>
    /// OnText has already written the trim setting before this runs; Enter at the trim question
    /// reaches here without changing it.
    /// </summary>
    private CommandResult ChotTrim(CommandContext ctx)
    {
        ctx.Msg("CHAMFER: chế độ " + CheDoTrim(ctx) + ".");
        return Back();
    }

    private CommandResult ChotPhuongPhap(CommandContext ctx)
    {
        ctx.Msg("CHAMFER: phương pháp " + (TheoGoc(ctx) ? "theo góc" : "theo khoảng") + ".");
        return Back();
    }

    /// <summary>
    /// Blank input acts as Enter. In a question phase the text answers that question; otherwise it
    /// is matched against the option keywords in the order D, A, T, E, M, U, P.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (input.Length == 0) return OnEnter(ctx);

        switch (_phase)
        {
            case Phase.AskDist1:
                // Unparsable text becomes -1 (or 0 for the length), so the range checks in the
                // Nhan* methods reject it with their usual message.
                return NhanKhoang1(ctx, Geometry.NumberInput.TryParse(input, out var da) ? da : -1);
            case Phase.AskDist2:
                return NhanKhoang2(ctx, Geometry.NumberInput.TryParse(input, out var db) ? db : -1);
            case Phase.AskLength:
                return NhanChieuDai(ctx, Geometry.NumberInput.TryParse(input, out var dai) ? dai : 0);
            case Phase.AskAngle:
                return NhanGoc(ctx, Geometry.NumberInput.TryParse(input, out var goc) ? goc : -1);
            // Guarded cases are tried in order, so an answer matching neither T nor N falls to the
            // plain AskTrim case and the question is repeated.
            case Phase.AskTrim when FilletCommand.OptionIs(input, "T", "TRIM"):
                ctx.Settings.TrimmodeCount = 1;
                return ChotTrim(ctx);
            case Phase.AskTrim when FilletCommand.OptionIs(input, "N", "NOTRIM"):
                ctx.Settings.TrimmodeCount = 0;
                return ChotTrim(ctx);
            case Phase.AskTrim:
                ctx.Msg("CHAMFER: trả lời T hoặc N.");
                return CommandResult.Continue;
            case Phase.AskMethod when FilletCommand.OptionIs(input, "D", "DISTANCE"):
                ctx.Settings.ChammodeCount = 0;
                return ChotPhuongPhap(ctx);
            case Phase.AskMethod when FilletCommand.OptionIs(input, "A", "ANGLE"):
                ctx.Settings.ChammodeCount = 1;
                return ChotPhuongPhap(ctx);
            case Phase.AskMethod:
                ctx.Msg("CHAMFER: trả lời D hoặc A.");
                return CommandResult.Continue;
        }

        // Reached only in First or Second, since every Ask* phase returns above; the option
        // keywords therefore work before either pick.
        if (FilletCommand.OptionIs(input, "D", "DISTANCE"))
        {
            _phase = Phase.AskDist1;
            ExpectsNumericText = true;
            Prompt = "Khoảng vát thứ nhất <" + FilletCommand.Fmt(ctx.Settings.ChamferaValue) + ">:";
            return CommandResult.Continue;
        }
        if (FilletCommand.OptionIs(input, "A", "ANGLE"))
        {
            _phase = Phase.AskLength;
            ExpectsNumericText = true;
            Prompt = "Chiều dài vát trên nét 1 <" + FilletCommand.Fmt(ctx.Settings.ChamfercValue) + ">:";
            return CommandResult.Continue;
        }
        // T and E only switch to a question phase; ExpectsNumericText stays false because the
        // answers are letters.
        if (FilletCommand.OptionIs(input, "T", "TRIM"))
        {
            _phase = Phase.AskTrim;
            Prompt = "Chế độ trim [T=trim/N=không trim] <" +
                     (ctx.Settings.TrimmodeCount != 0 ? "T" : "N") + ">:";
            return CommandResult.Continue;
        }
        if (FilletCommand.OptionIs(input, "E", "METHOD"))
        {
            _phase = Phase.AskMethod;
            Prompt = "Phương pháp vát [D=theo khoảng/A=theo góc] <" +
                     (TheoGoc(ctx) ? "A" : "D") + ">:";
            return CommandResult.Continue;
        }
        // M changes no phase or prompt, so the current pick step simply continues.
        if (FilletCommand.OptionIs(input, "M", "MULTIPLE"))
        {
            _multiple = true;
            ctx.Msg("CHAMFER: chế độ nhiều — lệnh giữ cho tới khi Esc.");
            return CommandResult.Continue;
        }
        if (FilletCommand.OptionIs(input, "U", "UNDO"))
            return FilletCommand.UndoLast(ctx, "CHAMFER");

        // Only the first value from KhoangVat is passed to the polyline bevel, and the same value
        // is shown in the message.
        if (FilletCommand.OptionIs(input, "P", "POLYLINE"))
        {
            _polylineMode = true;
            ctx.Msg($"CHAMFER: chọn polyline để vát toàn bộ đỉnh, khoảng {FilletCommand.Fmt(KhoangVat(ctx).A)}.");
            Prompt = "Chọn polyline cần vát góc:";
            return CommandResult.Continue;
        }
        ctx.Msg("CHAMFER: chọn một nét, hoặc U / P / D / A / T / E / M.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Picks during a value question are ignored. A first pick stores the nearest line; a second
    /// pick applies the bevel, or the square corner when Shift is held.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_phase != Phase.First && _phase != Phase.Second)
            return CommandResult.Continue;

        // Polyline mode returns ApplyToPolyline's result directly, so the multiple setting has no
        // effect on it.
        if (_polylineMode)
            return FilletCommand.ApplyToPolyline(ctx, point, KhoangVat(ctx).A, false, "CHAMFER");

        var target = FilletCommand.NearestLine(ctx, point);
        if (target is null)
        {
            ctx.Msg("CHAMFER: chưa trúng nét nào.");
            return CommandResult.Continue;
        }

        if (_phase == Phase.First)
        {
            _first = target;
            _phase = Phase.Second;
            Prompt = "Chọn nét 2, hoặc shift-chọn để khép góc nhọn, hoặc [D=khoảng/A=góc/E=phương pháp]:";
            return CommandResult.Continue;
        }

        var (distanceA, distanceB) = KhoangVat(ctx);
        // A missing command manager is treated as Shift not held.
        var shiftSquare = ctx.Commands?.ShiftPressed ?? false;
        var result = shiftSquare
            ? ApplySquareCorner(ctx, _first!, target)
            : ApplyChamfer(ctx, _first!, target, distanceA, distanceB);
        // A failed operation does not end the command; it restarts at the first pick so another
        // pair can be tried.
        if (result != CommandResult.Completed) { PromptFirst(); return CommandResult.Continue; }

        if (!_multiple) return result;
        PromptFirst();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Clones both lines before the change so each gets its own undo record holding its before and
    /// after state; on failure no undo record is pushed.
    /// </summary>
    public static CommandResult ApplySquareCorner(CommandContext ctx, CadLine a, CadLine b)
    {
        var before1 = a.CloneEntity();
        var before2 = b.CloneEntity();
        if (!ModifyGeometry.TrySquareCorner(a, b, 1e-3))
        {
            ctx.Msg("CHAMFER: hai nét không giao góc.");
            return CommandResult.Cancelled;
        }

        ctx.PushGeometryUndo(a, before1, a.CloneEntity(), "CHAMFER-CORNER");
        ctx.PushGeometryUndo(b, before2, b.CloneEntity(), "CHAMFER-CORNER");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Equal-distance form: a distance of 5 bevels 5 along each line.
    /// </summary>
    public static CommandResult ApplyChamfer(CommandContext ctx, CadLine a, CadLine b, double distance)
        => ApplyChamfer(ctx, a, b, distance, distance);

    /// <summary>
    /// Endpoints and clones are taken before TryChamferLines because that call may move the lines'
    /// ends; newA and newB are the ends of the bevel segment, which is then added as a new line.
    /// </summary>
    public static CommandResult ApplyChamfer(
        CommandContext ctx, CadLine a, CadLine b, double distanceA, double distanceB, double tol = 1e-3)
    {
        // TrimmodeCount 0 selects the branch that restores the original endpoints.
        var trim = ctx.Settings.TrimmodeCount == 0;
        var a0 = a.Start; var a1 = a.End; var b0 = b.Start; var b1 = b.End;
        var before1 = a.CloneEntity();
        var before2 = b.CloneEntity();
        if (!ModifyGeometry.TryChamferLines(a, b, distanceA, distanceB, out var newA, out var newB, tol))
        {
            ctx.Msg("CHAMFER: hai line không giao góc hoặc khoảng cách quá lớn.");
            return CommandResult.Cancelled;
        }

        // With trimming off, the original endpoints are put back, so only the new bevel segment is
        // added. Trimmed lines and the bevel form one undo group, so a single U reverts the chamfer.
        ctx.Undo.BeginGroup();
        if (trim)
        {
            a.Start = a0; a.End = a1;
            b.Start = b0; b.End = b1;
        }
        else
        {
            ctx.PushGeometryUndo(a, before1, a.CloneEntity(), "CHAMFER");
            ctx.PushGeometryUndo(b, before2, b.CloneEntity(), "CHAMFER");
        }

        // The bevel takes the document's current layer and active level, then the current color
        // and linetype.
        var chamfer = new CadLine { Start = newA, End = newB, LayerId = ctx.Document.CurrentLayerId, LevelId = ctx.Document.ActiveLevelId };
        ColorCommand.ApplyCurrentColor(chamfer, ctx);
        LinetypeCommand.ApplyCurrentLinetype(chamfer, ctx);
        ctx.AddWithUndo(chamfer, "CHAMFER");
        ctx.Undo.EndGroup("CHAMFER");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private enum Phase { First, Second, AskDist1, AskDist2, AskLength, AskAngle, AskTrim, AskMethod }
}

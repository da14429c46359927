/*
 * Runs an interactive fillet command: two picks on lines or arcs are joined by a tangent arc, or
 * by a sharp corner when Shift is held for the second pick, and a polyline option rounds all its
 * vertices at once. A small phase machine routes typed text and picked points, and the radius,
 * first entity and first pick point carry over between calls. ApplyFillet does the geometry work
 * and groups all edits into one undo step. ApplyToPolyline, UndoLast, OptionIs and the
 * nearest-entity helpers are internal static so other commands can use them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>FILLET, multiple, polyline, shift-pick for a sharp corner.</summary>
public sealed class FilletCommand : CadCommandBase
{
    /// <summary>
    /// First and Second are the two entity picks; AskRadius and AskTrim wait for typed answers and
    /// then return to the first pick.
    /// </summary>
    private enum Phase { First, Second, AskRadius, AskTrim }

    private Phase _phase = Phase.First;
    /// <summary>
    /// Read from the shared setting in Start, and written back to it when a new radius is typed.
    /// </summary>
    private double _radius;
    private Entity? _first;
    /// <summary>
    /// Where the first entity was clicked; passed on with the second pick so the geometry can
    /// decide which side of each entity to keep.
    /// </summary>
    private Vec2 _firstPick;
    private bool _multiple;
    /// <summary>
    /// Once set, every later point goes to the polyline path until the command ends.
    /// </summary>
    private bool _polylineMode;

    public override bool BoTapChonSanKhiBatDau => true;

    public override string Name => "FILLET";

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // A preview is drawn only while waiting for the second pick.
        if (_phase != Phase.Second || _first == null)
            return Array.Empty<Entity>();

        var candidate = NearestFilletTarget(ctx, cursor);
        if (candidate == null || ReferenceEquals(candidate, _first))
            return Array.Empty<Entity>();

        // Holding Shift means a sharp corner, so radius 0 gives no arc to preview and returns
        // nothing on the next check.
        double r = (ctx.Commands?.ShiftPressed ?? false) ? 0.0 : _radius;
        if (r <= 1e-3)
            return Array.Empty<Entity>();

        Vec2 boS, boM, boE;
        if (_first is CadLine first && candidate is CadLine second)
        {
            // TryFilletLines is run on clones because ApplyFillet shows that it changes the lines
            // it is given; the preview must leave the real lines untouched.
            var projFirst = (CadLine)first.CloneEntity();
            var projSecond = (CadLine)second.CloneEntity();
            if (!ModifyGeometry.TryFilletLines(projFirst, projSecond, r,
                    out boS, out boM, out boE, 1e-3, _firstPick, cursor))
                return Array.Empty<Entity>();
        }
        else if (FilletCurveGeometry.TryTinh(_first, candidate, r, _firstPick, cursor,
            out var kq))
        {
            boS = kq.BoStart;
            boM = kq.BoMid;
            boE = kq.BoEnd;
        }
        else
            return Array.Empty<Entity>();

        return new[]
        {
            new CadArc
            {
                Start = boS,
                Mid = boM,
                End = boE,
                LayerId = ctx.Document.CurrentLayerId,
                LevelId = ctx.Document.ActiveLevelId,
            },
        };
    }

    /// <summary>
    /// Resets all per-run state, so options such as multiple or polyline mode do not carry over
    /// from an earlier run.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _phase = Phase.First;
        _first = null;
        _multiple = false;
        _polylineMode = false;
        _radius = ctx.Settings.FilletradValue;
        ExpectsNumericText = false;
        ctx.Msg("Cài đặt hiện tại: Mode = " + TrimModeName(ctx) + ", Radius = " + Fmt(_radius));
        PromptFirst();
    }

    internal static string TrimModeName(CommandContext ctx)
        => ctx.Settings.TrimmodeCount == 0 ? "NOTRIM" : "TRIM";

    /// <summary>
    /// Up to four decimals with invariant culture, so 2.5 shows as "2.5", 3 as "3" and 1.23456 as
    /// "1.2346".
    /// </summary>
    internal static string Fmt(double v)
        => v.ToString("0.####", CultureInfo.InvariantCulture);

    private void PromptFirst()
    {
        _phase = Phase.First;
        _first = null;
        ExpectsNumericText = false;
        Prompt = "Chọn đối tượng 1 hoặc [U=hoàn tác/P=polyline/R=bán kính/T=trim/M=nhiều]:";
    }

    /// <summary>
    /// An empty answer in a sub-prompt returns to the first pick; anywhere else it ends the
    /// command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => _phase is Phase.AskRadius or Phase.AskTrim ? Keep(ctx) : CommandResult.Completed;

    private CommandResult Keep(CommandContext ctx)
    {
        PromptFirst();
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty text.
        string input = (text ?? "").Trim();
        if (input.Length == 0)
            return OnEnter(ctx);

        switch (_phase)
        {
            case Phase.AskRadius:
                // Zero is accepted here and gives a sharp corner in the same way as a Shift-pick.
                if (!NumberInput.TryParse(input, out double radius) || radius < 0)
                {
                    ctx.Msg("FILLET: bán kính phải là số ≥ 0.");
                    return CommandResult.Continue;
                }
                _radius = radius;
                ctx.Settings.FilletradValue = radius;
                ctx.Msg("FILLET: bán kính = " + Fmt(radius) + ".");

                // When R is typed before any entity is picked, the command ends after saving the
                // radius; when typed during the second pick, it resumes that pick with the first
                // entity kept.
                if (_first == null)
                    return CommandResult.Completed;

                _phase = Phase.Second;
                Prompt = "Chọn đối tượng 2, hoặc shift-chọn để khép góc nhọn, hoặc [R=bán kính]:";
                return CommandResult.Continue;

            case Phase.AskTrim:
                // The trim setting is stored as a count where 0 means no trim and any other value
                // means trim.
                if (OptionIs(input, "T", "TRIM"))
                    ctx.Settings.TrimmodeCount = 1;
                else if (OptionIs(input, "N", "NOTRIM"))
                    ctx.Settings.TrimmodeCount = 0;
                else
                {
                    ctx.Msg("FILLET: trả lời T hoặc N.");
                    return CommandResult.Continue;
                }
                ctx.Msg("FILLET: Mode = " + TrimModeName(ctx) + ".");
                PromptFirst();
                return CommandResult.Continue;
        }

        // These options are only reached in the First and Second phases, because both sub-prompt
        // cases above return.
        if (OptionIs(input, "R", "RADIUS"))
        {
            _phase = Phase.AskRadius;
            ExpectsNumericText = true;
            Prompt = "Bán kính fillet <" + Fmt(ctx.Settings.FilletradValue) + ">:";
            return CommandResult.Continue;
        }
        if (OptionIs(input, "T", "TRIM"))
        {
            _phase = Phase.AskTrim;
            ExpectsNumericText = false;
            Prompt = "Chế độ trim [T=trim/N=không trim] <"
                     + (ctx.Settings.TrimmodeCount != 0 ? "T" : "N") + ">:";
            return CommandResult.Continue;
        }
        if (OptionIs(input, "M", "MULTIPLE"))
        {
            // Only the flag changes; the prompt stays so the current pick continues.
            _multiple = true;
            ctx.Msg("FILLET: chế độ nhiều — lệnh giữ cho tới khi Esc.");
            return CommandResult.Continue;
        }
        if (OptionIs(input, "U", "UNDO"))
            return UndoLast(ctx, "FILLET");
        if (OptionIs(input, "P", "POLYLINE"))
        {
            _polylineMode = true;
            ctx.Msg("FILLET: chọn polyline để bo toàn bộ đỉnh, bán kính " + Fmt(_radius) + ".");
            Prompt = "Chọn polyline cần bo góc:";
            return CommandResult.Continue;
        }

        ctx.Msg("FILLET: chọn đối tượng, hoặc U / P / R / T / M.");
        return CommandResult.Continue;
    }

    internal static bool OptionIs(string input, string letter, string word)
        => input.Equals(letter, StringComparison.OrdinalIgnoreCase)
           || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shared by other commands; it reports and continues both when undo is possible and when it is
    /// not.
    /// </summary>
    internal static CommandResult UndoLast(CommandContext ctx, string name)
    {
        if (!ctx.Undo.CanUndo)
        {
            ctx.Msg(name + ": chưa có gì để hoàn tác.");
            return CommandResult.Continue;
        }
        ctx.Undo.Undo();
        ctx.Redraw();
        ctx.Msg(name + ": đã hoàn tác.");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points typed or clicked during a sub-prompt are ignored.
        if (_phase is Phase.AskRadius or Phase.AskTrim)
            return CommandResult.Continue;

        if (_polylineMode)
            return ApplyToPolyline(ctx, point, _radius, true, "FILLET");

        // The nearest line or arc is taken at any distance, so null only happens when the active
        // entities hold no line or arc.
        var target = NearestFilletTarget(ctx, point);
        if (target == null)
        {
            ctx.Msg("FILLET: chưa trúng line nào.");
            return CommandResult.Continue;
        }

        if (_phase == Phase.First)
        {
            _first = target;
            _firstPick = point;
            _phase = Phase.Second;
            Prompt = "Chọn đối tượng 2, hoặc shift-chọn để khép góc nhọn, hoặc [R=bán kính]:";
            return CommandResult.Continue;
        }

        double radius = (ctx.Commands?.ShiftPressed ?? false) ? 0.0 : _radius;
        // A failed fillet restarts from the first pick instead of ending, even without multiple
        // mode.
        if (ApplyFillet(ctx, _first!, target, radius, 1e-3, _firstPick, point) != CommandResult.Completed)
        {
            PromptFirst();
            return CommandResult.Continue;
        }

        if (!_multiple)
            return CommandResult.Completed;

        PromptFirst();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Shared by fillet and chamfer: rounded picks PolylineCorners.Fillet or Chamfer, and size is
    /// the radius or chamfer distance.
    /// </summary>
    internal static CommandResult ApplyToPolyline(
        CommandContext ctx, Vec2 point, double size, bool rounded, string name)
    {
        // The hit tolerance depends on the camera, so it changes with zoom.
        double tol = KhauDoBatDiem.ChonDoiTuong(ctx.Camera, ctx.Settings);
        var pline = ctx.Document.ActiveEntities.OfType<CadPolyline>()
            .FirstOrDefault(p => p.HitTest(point, tol));
        if (pline == null)
        {
            ctx.Msg(name + ": chưa trúng polyline nào.");
            return CommandResult.Continue;
        }

        // Taken before the edit, because the corner functions change the polyline in place.
        var before = pline.CloneEntity();
        int count = rounded
            ? PolylineCorners.Fillet(pline, size)
            : PolylineCorners.Chamfer(pline, size);
        // When no vertex is processed, no undo entry is pushed and the command keeps waiting.
        if (count == 0)
        {
            ctx.Msg(name + ": không đỉnh nào xử lý được — cạnh quá ngắn so với kích thước đặt.");
            return CommandResult.Continue;
        }

        ctx.PushGeometryUndo(pline, before, pline.CloneEntity(), name);
        ctx.Msg($"{name}: đã xử lý {count} đỉnh của polyline.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Compares by distance to the segment, not to the infinite line, and returns null when no
    /// lines exist.
    /// </summary>
    internal static CadLine? NearestLine(CommandContext ctx, Vec2 point)
        => ctx.Document.ActiveEntities.OfType<CadLine>()
            .OrderBy(l => CadLine.PointToSegmentDistance(point, l.Start, l.End))
            .FirstOrDefault();

    /// <summary>
    /// Arcs are measured with TrimExtendOps.KhoangCachToi; other entity types are skipped, and on
    /// equal distances the one found first wins because the test is strict.
    /// </summary>
    internal static Entity? NearestFilletTarget(CommandContext ctx, Vec2 point)
    {
        Entity? best = null;
        double bestDist = double.MaxValue;
        foreach (var entity in ctx.Document.ActiveEntities)
        {
            double dist;
            if (entity is CadLine line)
                dist = CadLine.PointToSegmentDistance(point, line.Start, line.End);
            else if (entity is CadArc)
                dist = TrimExtendOps.KhoangCachToi(entity, point);
            else
                continue;

            if (dist < bestDist)
            {
                bestDist = dist;
                best = entity;
            }
        }
        return best;
    }

    public static CommandResult ApplyFillet(
        CommandContext ctx, Entity first, Entity second, double radius,
        double tol = 1e-3, Vec2? pickA = null, Vec2? pickB = null)
    {
        bool trim = ctx.Settings.TrimmodeCount != 0;

        // The same entity picked twice cannot be filleted, so it is refused before any clone or
        // change.
        if (ReferenceEquals(first, second))
        {
            ctx.Msg("FILLET: hai line không giao góc hoặc bán kính quá lớn.");
            return CommandResult.Cancelled;
        }

        // Clones are taken before any change so undo can restore them and the no-trim path can put
        // lines back.
        var beforeA = first.CloneEntity();
        var beforeB = second.CloneEntity();

        Vec2 boStart = default, boMid = default, boEnd = default;
        if (first is CadLine lineA && second is CadLine lineB)
        {
            if (!ModifyGeometry.TryFilletLines(lineA, lineB, radius,
                    out boStart, out boMid, out boEnd, tol, pickA, pickB))
            {
                ctx.Msg("FILLET: hai line không giao góc hoặc bán kính quá lớn.");
                return CommandResult.Cancelled;
            }

            // Without trim, TryFilletLines has already moved the line ends, so both lines are
            // reset from the clones and only the arc is added.
            if (!trim)
            {
                var projA = (CadLine)beforeA;
                var projB = (CadLine)beforeB;
                lineA.Start = projA.Start;
                lineA.End = projA.End;
                lineB.Start = projB.Start;
                lineB.End = projB.End;
            }
        }
        else if (FilletCurveGeometry.LaVatBoDuoc(first)
                 && FilletCurveGeometry.LaVatBoDuoc(second)
                 && radius > tol
                 && FilletCurveGeometry.TryTinh(first, second, radius,
                        pickA ?? first.GetSnapPoints().First(),
                        pickB ?? second.GetSnapPoints().First(), out var kq))
        {
            boStart = kq.BoStart;
            boMid = kq.BoMid;
            boEnd = kq.BoEnd;

            if (trim)
            {
                ApDungHinhHoc(first, kq.NetA, kq.CungA);
                ApDungHinhHoc(second, kq.NetB, kq.CungB);
            }
        }
        else
        {
            ctx.Msg("FILLET: không có cung bo bán kính này tiếp xúc cả hai đối tượng.");
            return CommandResult.Cancelled;
        }

        // The group makes the changes to both entities and the new arc undo as one step; EndGroup
        // is in finally so the group is closed even if a step throws.
        ctx.Undo.BeginGroup();
        try
        {
            GhiHoanTacHinh(ctx, first, beforeA);
            GhiHoanTacHinh(ctx, second, beforeB);

            // With radius 0 on two lines, only the trimmed or extended lines are recorded and no
            // arc is made.
            if (radius > tol)
            {
                var arc = new CadArc
                {
                    Start = boStart,
                    Mid = boMid,
                    End = boEnd,
                    LayerId = ctx.Document.CurrentLayerId,
                    LevelId = ctx.Document.ActiveLevelId,
                };
                ColorCommand.ApplyCurrentColor(arc, ctx);
                LinetypeCommand.ApplyCurrentLinetype(arc, ctx);
                ctx.AddWithUndo(arc, "FILLET");
            }
        }
        finally
        {
            ctx.Undo.EndGroup("FILLET");
        }

        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// An entity is changed only when its type matches a value that was given; anything else is
    /// left as it is.
    /// </summary>
    private static void ApDungHinhHoc(
        Entity vat,
        (Vec2 A, Vec2 B)? net,
        (Vec2 S, Vec2 M, Vec2 E)? cung)
    {
        if (vat is CadLine line && net.HasValue)
        {
            line.Start = net.Value.A;
            line.End = net.Value.B;
        }
        else if (vat is CadArc arc && cung.HasValue)
        {
            arc.Start = cung.Value.S;
            arc.Mid = cung.Value.M;
            arc.End = cung.Value.E;
        }
    }

    private static void GhiHoanTacHinh(CommandContext ctx, Entity vat, Entity truoc)
    {
        // Skips an undo entry for an entity the fillet did not change, such as lines in no-trim
        // mode.
        if (GiongHinhHoc(vat, truoc))
            return;
        ctx.PushGeometryUndo(vat, truoc, vat.CloneEntity(), "FILLET");
    }

    private static bool GiongHinhHoc(Entity x, Entity y)
    {
        // The tolerance is close to exact, so any real move counts as a change.
        bool Gan(Vec2 p, Vec2 q) => Vec2.Distance(p, q) < 1e-12;

        // Entities of mixed or other types always count as different, so an undo entry is still
        // recorded for them.
        return (x, y) switch
        {
            (CadLine l1, CadLine l2) => Gan(l1.Start, l2.Start) && Gan(l1.End, l2.End),
            (CadArc a1, CadArc a2) => Gan(a1.Start, a2.Start)
                                      && Gan(a1.Mid, a2.Mid)
                                      && Gan(a1.End, a2.End),
            _ => false,
        };
    }
}

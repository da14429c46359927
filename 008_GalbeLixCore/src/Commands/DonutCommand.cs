/*
 * Draws a donut as one or two concentric circles through a three-step exchange: inner diameter,
 * outer diameter, then any number of centre points. The step is held in _phase, and the two
 * diameters are held in the nullable fields. The default values shown in the prompts and used on
 * Enter come from the shared settings, through DonutidCommand and DonutodCommand. A typed diameter
 * is written back to those settings, so the next run offers it as the default. Each picked centre
 * goes through ApplyDonut, which adds the circles and one undo entry, then returns to the centre
 * step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>Lệnh DONUT — vòng tròn đồng tâm (hai CadCircle) tại tâm xác định.</summary>
public sealed class DonutCommand : CadCommandBase
{
    /// <summary>
    /// The steps run in declaration order; only Center accepts points.
    /// </summary>
    private enum Phase
    {
        Inner,
        Outer,
        Center,
    }

    private Phase _phase;
    /// <summary>
    /// Null until the step has been answered; OnPoint does nothing while either diameter is null.
    /// </summary>
    private double? _innerDiameter;
    private double? _outerDiameter;

    public override string Name => "DONUT";

    public override void Start(CommandContext ctx)
    {
        // Resetting every field here lets a reused instance start clean instead of keeping
        // diameters from an earlier run.
        _phase = Phase.Inner;
        _innerDiameter = null;
        _outerDiameter = null;
        RubberBandFrom = null;
        Prompt = $"Đường kính trong (0=solid, R=bán kính) <{So(DonutidCommand.ResolveValue(ctx.Settings))}>:";
        ctx.Msg("DONUT — vòng tròn đồng tâm (hai CadCircle)");
    }

    private static string So(double v)
        => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Chuyển sang bước đường kính ngoài — dùng chung cho nhánh văn bản và Enter.</summary>
    private void SangBuocNgoai(CommandContext ctx)
    {
        _phase = Phase.Outer;
        // The default shown here is the settings value, so pressing Enter at this step uses
        // exactly what the prompt shows.
        Prompt = $"Đường kính ngoài (R=bán kính) <{So(DonutodCommand.ResolveValue(ctx.Settings))}>:";
    }

    /// <summary>Chuyển sang bước chỉ tâm — dùng chung.</summary>
    private void SangBuocTam()
    {
        _phase = Phase.Center;
        Prompt = "Chỉ tâm donut <thoát>:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Once both diameters are set, typed text is ignored; only points or Enter move the
        // command on.
        if (_phase == Phase.Center)
            return CommandResult.Continue;

        if (!TryParseDiameterOrRadius(text, out double dia))
        {
            ctx.Msg("DONUT: nhập số ≥ 0 hoặc R + bán kính.");
            return CommandResult.Continue;
        }

        if (_phase == Phase.Inner)
        {
            _innerDiameter = dia;
            // Writing the typed value to settings makes it the default for the next DONUT and for
            // DONUTID.
            ctx.Settings.DonutidValue = dia;
            SangBuocNgoai(ctx);
            return CommandResult.Continue;
        }

        _outerDiameter = dia;
        if (_innerDiameter is null)
            return CommandResult.Cancelled;

        // The outer value is checked against the inner one before it is accepted; on failure it is
        // cleared and the command stays at the outer step, so the user can type again.
        if (!ValidateDiameters(_innerDiameter.Value, dia, out string err))
        {
            ctx.Msg(err);
            _outerDiameter = null;
            return CommandResult.Continue;
        }

        ctx.Settings.DonutodValue = dia;
        SangBuocTam();
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_phase != Phase.Center || _innerDiameter is null || _outerDiameter is null)
            return CommandResult.Continue;

        RubberBandFrom = point;
        // The donut goes on the document's current layer and active level.
        var r = ApplyDonut(ctx, point, _innerDiameter.Value, _outerDiameter.Value,
            ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        if (r == CommandResult.Completed)
        {
            // Đặt tiếp nhiều vòng tại nhiều điểm với cùng đường kính — quay lại bước đặt tâm.
            SangBuocTam();
            return CommandResult.Continue;
        }

        // Reached only when ApplyDonut rejects the diameters; it returns Cancelled, which ends the
        // command.
        return r;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Inner:
                // Enter accepts the settings default without writing it back, because it already
                // came from settings.
                _innerDiameter = DonutidCommand.ResolveValue(ctx.Settings);
                SangBuocNgoai(ctx);
                return CommandResult.Continue;
            case Phase.Outer:
                var dOuter = DonutodCommand.ResolveValue(ctx.Settings);
                // A missing inner value counts as 0 (solid), which only needs the outer diameter
                // to be positive.
                if (!ValidateDiameters(_innerDiameter ?? 0.0, dOuter, out var errOuter))
                {
                    ctx.Msg(errOuter);
                    return CommandResult.Continue;
                }
                _outerDiameter = dOuter;
                SangBuocTam();
                return CommandResult.Continue;
            // Enter at the centre step ends the command; any donuts already placed stay in place.
            default:
                return CommandResult.Completed;
        }
    }

    /// <summary><c>0</c> = solid; <c>R</c> + số = bán kính; còn lại = đường kính.</summary>
    public static bool TryParseDiameterOrRadius(string? input, out double diameter)
    {
        diameter = 0;
        string t = input?.Trim() ?? "";
        if (string.IsNullOrEmpty(t))
            return false;

        // Example: "R2.5" or "r 2.5" gives diameter 5; a bare "R" leaves nothing to parse and
        // fails.
        if (t.StartsWith('R') || t.StartsWith('r'))
        {
            var rest = t[1..].Trim();
            // Invariant culture is tried first, so "1.5" always parses; the current culture is the
            // fallback for input such as "1,5".
            if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                || double.TryParse(rest, NumberStyles.Float, CultureInfo.CurrentCulture, out r))
            {
                if (r < 0) return false;
                diameter = r * 2;
                return true;
            }

            return false;
        }

        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
        {
            if (d < 0) return false;
            diameter = d;
            return true;
        }

        return false;
    }

    /// <summary>Kiểm tra hai đường kính.</summary>
    public static bool ValidateDiameters(double innerDiameter, double outerDiameter, out string message)
    {
        if (outerDiameter <= 0)
        {
            message = "DONUT: đường kính ngoài phải > 0.";
            return false;
        }

        if (innerDiameter < 0)
        {
            message = "DONUT: đường kính trong phải ≥ 0.";
            return false;
        }

        // An inner diameter of 0 means solid and is exempt from this check. Example: inner 4,
        // outer 4 is rejected; inner 0, outer 4 passes.
        if (innerDiameter > 0 && innerDiameter >= outerDiameter)
        {
            message = "DONUT: đường kính trong phải nhỏ hơn đường kính ngoài.";
            return false;
        }

        message = "";
        return true;
    }

    /// <summary>Tạo CadCircle theo quy tắc 0 = solid, còn lại = vòng.</summary>
    public static IReadOnlyList<CadCircle> CreateCircles(Vec2 center, double innerDiameter, double outerDiameter,
        Guid layerId, Guid levelId)
    {
        var list = new List<CadCircle>();
        // With inner 0 only the outer circle is made, so the list holds one circle for solid and
        // two for a ring, with the inner circle first.
        if (innerDiameter > 0)
        {
            list.Add(new CadCircle
            {
                Center = center,
                Radius = innerDiameter / 2,
                LayerId = layerId,
                LevelId = levelId,
            });
        }

        list.Add(new CadCircle
        {
            Center = center,
            Radius = outerDiameter / 2,
            LayerId = layerId,
            LevelId = levelId,
        });
        return list;
    }

    /// <summary>Áp dụng donut: thêm vào doc + undo thu gọn (dùng chung với batch/test).</summary>
    public static CommandResult ApplyDonut(CommandContext ctx, Vec2 center, double innerDiameter,
        double outerDiameter, Guid layerId, Guid levelId)
    {
        if (!ValidateDiameters(innerDiameter, outerDiameter, out var err))
        {
            ctx.Msg(err);
            return CommandResult.Cancelled;
        }

        var circles = CreateCircles(center, innerDiameter, outerDiameter, layerId, levelId);
        // The same instances that are added now are kept in this list, so undo removes them and
        // redo adds them back as those same objects.
        var created = new List<Entity>(circles);
        foreach (var c in circles)
        {
            // Current colour and linetype are stamped on each circle before it is added to the
            // document.
            ColorCommand.ApplyCurrentColor(c, ctx);
            LinetypeCommand.ApplyCurrentLinetype(c, ctx);
            ctx.Document.AddEntity(c);
        }

        ctx.Undo.Push(new LambdaUndo("DONUT",
            () =>
            {
                ctx.Document.RemoveEntities(created, true);
                ctx.Redraw();
            },
            () =>
            {
                foreach (var e in created)
                    ctx.Document.AddEntity(e);
                ctx.Redraw();
            }));

        int count = circles.Count;
        // The count tells the two cases apart: 2 means a ring and 1 means solid.
        ctx.Msg(count == 2
            ? $"DONUT: 2 vòng (trong={innerDiameter}, ngoài={outerDiameter})."
            : $"DONUT: solid r={outerDiameter / 2}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

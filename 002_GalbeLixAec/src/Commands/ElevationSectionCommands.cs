/*
 * Generates drawn views from the document's model. ELEVDRAW does all of its work in Start: it adds
 * front-elevation polylines and labels from ElevationGenerator, then prints the level-gap
 * warnings. SECTION collects two separate clicks as the cut line, and then does the same with
 * SectionGenerator. Both use the display setting's default wall height as the height passed to the
 * generators, and both put the output on layer "0". Only the labels are stamped with the active
 * level.
 */
using GalbeLix.Aec.Model;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>ELEVDRAW — mặt đứng trục X.</summary>
public sealed class ElevationCommand : CadCommandBase
{
    public override string Name => "ELEVDRAW";

    public override void Start(CommandContext ctx)
    {
        // Everything these commands generate goes on layer "0", not on a dedicated layer.
        var lay = ctx.Document.GetOrCreateLayer("0").Id;
        var h = ctx.Settings.Display.DefaultWallHeightMm;
        var list = ElevationGenerator.GenerateFrontElevation(ctx.Document, h);
        // The polylines are added with AddEntity one by one, and only their layer is overwritten.
        // Whatever level they carry from the generator is kept.
        foreach (var e in list)
        {
            e.LayerId = lay;
            ctx.Document.AddEntity(e);
        }

        // Nhãn của mặt đứng, đặt trên tầng đang mở.
        var nhan = ElevationGenerator.GenerateFrontElevationLabels(ctx.Document, h);
        // Labels are the one output forced onto the active level, so they appear on whichever
        // floor is open.
        foreach (var label in nhan)
        {
            label.LayerId = lay;
            label.LevelId = ctx.Document.ActiveLevelId;
            ctx.Document.AddEntity(label);
        }

        ctx.Msg($"ELEVDRAW: đã thêm {list.Count} polyline, {nhan.Count} nhãn mặt đứng (trục X).");
        // The warnings are printed after the summary, using the same height that drove the
        // drawing.
        foreach (var w in Model.LevelGapAudit.CanhBaoKhiVe(ctx.Document, h))
            ctx.Msg(w);
        ctx.Redraw();
    }

    /// <summary>
    /// The view is already built in Start, so Enter simply ends the command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/// <summary>SECTION — mặt cắt theo đường cắt. Hai điểm là hai lần click
/// riêng (hai prompt).</summary>
public sealed class SectionCommand : CadCommandBase
{
    public override string Name => "SECTION";

    /// <summary>
    /// Null means the first cut point is still missing; it is reset in Start so a new run never
    /// reuses an old point.
    /// </summary>
    private Vec2? _cutA;

    public override void Start(CommandContext ctx)
    {
        _cutA = null;
        Prompt = "Điểm đầu đường cắt mặt cắt:";
        ctx.Msg("SECTION — chọn 2 điểm đường cắt.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_cutA is null)
        {
            _cutA = point;
            RubberBandFrom = point;
            Prompt = "Điểm cuối đường cắt mặt cắt:";
            return CommandResult.Continue;
        }

        var a = _cutA.Value;
        var b = point;
        // A cut shorter than 1 unit cancels the command. For example, clicks at (0,0) and (0.5,0)
        // are 0.5 apart, so nothing is generated.
        if (Vec2.Distance(a, b) < 1.0)
        {
            ctx.Msg("Hai điểm quá gần — hủy SECTION.");
            return CommandResult.Cancelled;
        }

        var h = ctx.Settings.Display.DefaultWallHeightMm;
        // The fixed value 2000 is passed as the generator's last argument and does not come from
        // settings or input.
        const double culTruoc = 2000;

        var lay = ctx.Document.GetOrCreateLayer("0").Id;
        var list = SectionGenerator.GenerateSection(
            ctx.Document, a, b, h, culTruoc);
        foreach (var e in list)
        {
            e.LayerId = lay;
            ctx.Document.AddEntity(e);
        }

        // Nhãn mặt cắt, đặt trên tầng đang mở.
        var labels = SectionGenerator.GenerateSectionLabels(ctx.Document, a, b, h);
        foreach (var label in labels)
        {
            label.LayerId = lay;
            label.LevelId = ctx.Document.ActiveLevelId;
            ctx.Document.AddEntity(label);
        }

        ctx.Msg($"SECTION: đã thêm {list.Count} polyline, {labels.Count} nhãn mặt cắt (offset từ đường cắt).");
        foreach (var w in Model.LevelGapAudit.CanhBaoKhiVe(ctx.Document, h))
            ctx.Msg(w);
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

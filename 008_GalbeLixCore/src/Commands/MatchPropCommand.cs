/*
 * Copies display properties from one picked entity onto each entity picked after it. The first hit
 * becomes the source; every later hit is a target whose layer, color, linetype, lineweight and
 * transparency values are snapshotted before and after EntityProperties.CopyMatchProperties and
 * stored as one undo record. The source stays set, so targets can be picked one after another.
 */
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MATCHPROP — chọn một đối tượng nguồn rồi chép thuộc tính của nó sang từng đối tượng đích được chọn.
/// Ghi lại Layer, Màu (chỉ số + RGB), Kiểu nét + tỷ lệ, Bề dày nét, Độ trong suốt + chế độ trong suốt.
/// Undo: LambdaUndo capture prev + new state.
/// </summary>
public sealed class MatchPropCommand : CadCommandBase
{
    /// <summary>
    /// Null until the first hit; once set it is kept for all later picks in this run.
    /// </summary>
    private Entity? _source;

    public override string Name => "MATCHPROP";

    public override void Start(CommandContext ctx)
    {
        _source = null;
        Prompt  = "Chọn đối tượng nguồn:";
        ctx.Msg("MATCHPROP");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // pick object under cursor
        double tol = ctx.Camera.Scale * 8.0;
        // Hit tolerance is 8 times the camera scale, so a scale of 0.5 gives 4. Entities on hidden
        // layers are skipped, an entity whose layer id matches no layer counts as visible, and
        // among several hits the last one in ActiveEntities is taken.
        var hit = ctx.Document.ActiveEntities
            .Where(e =>
            {
                var lay = ctx.Document.Layers.FirstOrDefault(l => l.Id == e.LayerId);
                return (lay is null || lay.IsVisible) && e.HitTest(point, tol);
            })
            .LastOrDefault();

        // A miss changes nothing and keeps the current prompt.
        if (hit is null) return CommandResult.Continue;

        if (_source is null)
        {
            _source = hit;
            Prompt  = "Chọn đối tượng đích:";
            return CommandResult.Continue;
        }

        // chọn target → apply MATCHPROP
        if (ctx.Document.IsOnLockedLayer(hit))
        {
            // Only targets are checked for a locked layer; the source is only read, so it may sit
            // on one.
            ctx.Msg("MATCHPROP: đối tượng đích nằm trên lớp khoá — bỏ qua.");
            Prompt = "Chọn đối tượng đích:";
            return CommandResult.Continue;
        }

        var target = hit;
        // Values are copied into locals so the undo delegates restore these snapshots rather than
        // whatever the entity holds later.
        var (layerTruoc, mauTruoc, rgbTruoc, netTruoc, tyLeTruoc, dayTruoc, trongTruoc, kieuTruoc) =
            (target.LayerId, target.ColorIndex, target.TrueColorRgb, target.LinetypeName,
             target.LinetypeScale, target.LineweightMm, target.Transparency, target.TransparencyMode);

        Drafting.EntityProperties.CopyMatchProperties(_source, target);

        // Read after the copy so redo reapplies exactly what CopyMatchProperties set.
        var (layerSau, mauSau, rgbSau, netSau, tyLeSau, daySau, trongSau, kieuSau) =
            (target.LayerId, target.ColorIndex, target.TrueColorRgb, target.LinetypeName,
             target.LinetypeScale, target.LineweightMm, target.Transparency, target.TransparencyMode);

        // The first delegate writes back the before-values and the second writes the after-values,
        // each followed by a redraw.
        ctx.Undo.Push(new LambdaUndo(
            "MATCHPROP",
            () =>
            {
                static void apply((System.Guid, int, int?, string, double, double, int, TransparencyMode) gt,
                                  Entities.Entity e)
                {
                    e.LayerId         = gt.Item1;
                    e.ColorIndex      = gt.Item2;
                    e.TrueColorRgb    = gt.Item3;
                    e.LinetypeName    = gt.Item4;
                    e.LinetypeScale   = gt.Item5;
                    e.LineweightMm    = gt.Item6;
                    e.Transparency    = gt.Item7;
                    e.TransparencyMode = gt.Item8;
                }
                apply((layerTruoc, mauTruoc, rgbTruoc, netTruoc, tyLeTruoc, dayTruoc, trongTruoc, kieuTruoc), target);
                ctx.Redraw();
            },
            () =>
            {
                static void apply((System.Guid, int, int?, string, double, double, int, TransparencyMode) gt,
                                  Entities.Entity e)
                {
                    e.LayerId         = gt.Item1;
                    e.ColorIndex      = gt.Item2;
                    e.TrueColorRgb    = gt.Item3;
                    e.LinetypeName    = gt.Item4;
                    e.LinetypeScale   = gt.Item5;
                    e.LineweightMm    = gt.Item6;
                    e.Transparency    = gt.Item7;
                    e.TransparencyMode = gt.Item8;
                }
                apply((layerSau, mauSau, rgbSau, netSau, tyLeSau, daySau, trongSau, kieuSau), target);
                ctx.Redraw();
            }
        ));

        ctx.Msg("Đã copy thuộc tính (Layer, Màu, Kiểu nét, Bề dày nét, Độ trong suốt).");
        ctx.Redraw();

        // giữ nguồn, tiếp tục chọn đối tượng đích khác
        Prompt = "Chọn đối tượng đích:";
        // The source stays set, so the next pick is another target.
        return CommandResult.Continue;
    }
}

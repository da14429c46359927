/*
 * Runs an interactive baseline-dimension loop. It starts from the document's last linear dimension
 * when FindLastLinear still finds it, and otherwise asks the user to pick one. Each picked point
 * then becomes a new dimension built by the base's CreateBaseline. _phase switches between picking
 * a base and placing points, while _stepIndex counts placements since the current base was chosen
 * and _created counts dimensions added during the whole run. Each new dimension is stored as
 * LastLinearDimId, so a later run resumes from it; Enter steps back from placing to picking, and a
 * second Enter ends the command.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMBASELINE: dim gốc mặc định là dim linear mới nhất (hoặc S = chọn DIMLINEAR/DIMALIGNED
/// khác), rồi mỗi bước chỉ MỘT điểm — mọi dim sinh baseline dùng gốc Start của dim gốc,
/// offset = DIMDLI (settings)×số lần.
/// </summary>
public sealed class DimBaselineCommand : CadCommandBase
{
    public override string Name => "DIMBASELINE";

    private enum Phase
    {
        PickBase,
        PlacePoints
    }

    private Phase _phase;
    /// <summary>
    /// Step multiplier handed to CreateBaseline; it starts at 1 and is reset to 1 whenever a new
    /// base is chosen, so spacing restarts per base.
    /// </summary>
    private int _stepIndex = 1;
    private CadDimension? _base;
    /// <summary>
    /// Counts dimensions added in this run across every base; it gates U and decides Completed
    /// versus Cancelled on the final Enter.
    /// </summary>
    private int _created;

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);

        if (DimContinueCommand.Key(t, "S", "SELECT"))
        {
            _phase = Phase.PickBase;
            _base = null;
            RubberBandFrom = null;
            Prompt = "Chọn dim gốc làm chuẩn:";
            return CommandResult.Continue;
        }

        if (DimContinueCommand.Key(t, "U", "UNDO"))
        {
            // The _created guard keeps U from undoing operations that this run did not add.
            if (_created == 0 || !ctx.Undo.CanUndo) { ctx.Msg($"{Name}: chưa có kích thước nào để hoàn tác."); return CommandResult.Continue; }
            ctx.Undo.Undo();
            _created--;
            // Example: after two points _stepIndex is 3; U makes it 2, so the next point reuses
            // the spacing of the dimension just removed. Math.Max keeps it from dropping below 1.
            _stepIndex = Math.Max(1, _stepIndex - 1);
            ctx.Redraw();
            PromptNext();
            return CommandResult.Continue;
        }

        ctx.Msg($"{Name}: chỉ một điểm, hoặc S / U.");
        return CommandResult.Continue;
    }

    private void PromptNext() =>
        Prompt = "Chỉ gốc đường gióng tiếp theo hoặc [S=chọn dim gốc/U=hoàn tác] <S>:";

    public override void Start(CommandContext ctx)
    {
        // Có dim linear gần nhất thì dùng luôn làm dim gốc; không thì hỏi chọn dim gốc.
        _stepIndex = 1;
        _created = 0;
        var preset = ctx.Document.LastLinearDimId is { } id
            ? CadDimension.FindLastLinear(ctx.Document.ActiveEntities, id)
            : null;
        if (preset != null)
        {
            BeginFromBase(preset, ctx);
            return;
        }

        _base = null;
        _phase = Phase.PickBase;
        RubberBandFrom = null;
        Prompt = "Chọn dim linear gốc:";
        ctx.Msg($"DIMBASELINE — dim gốc từ Start gốc, offset đường dim {DimDliCommand.FormatDimDli(ctx.Settings.DimDli)}mm/lần");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_phase == Phase.PickBase)
            return OnPickBase(point, ctx);

        if (_base == null)
            return CommandResult.Cancelled;

        return OnPlacePoint(point, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Đang đặt điểm: Enter quay về chọn dim gốc mới; Enter lần nữa kết thúc lệnh.
        if (_phase == Phase.PlacePoints)
        {
            if (_created > 0)
                ctx.Msg($"DIMBASELINE: {_created} dim baseline.");
            _phase = Phase.PickBase;
            RubberBandFrom = null;
            Prompt = "Chọn dim gốc làm chuẩn (Enter=xong):";
            return CommandResult.Continue;
        }

        // Reached only from the pick phase: the run ends as Completed if anything was added,
        // otherwise as Cancelled.
        return _created > 0 ? CommandResult.Completed : CommandResult.Cancelled;
    }

    private CommandResult OnPickBase(Vec2 point, CommandContext ctx)
    {
        var worldTolerance = ctx.Camera.Scale * 8.0;
        var dim = SelectionService.PickEntity(ctx.Document, point, worldTolerance, ctx.Settings) as CadDimension;
        // Anything that is not a dimension, or a dimension whose IsLinear is false, is rejected
        // and the pick phase continues.
        if (dim is not { IsLinear: true })
        {
            ctx.Msg("DIMBASELINE: chọn dim linear (DIMLINEAR/DIMALIGNED).");
            return CommandResult.Continue;
        }

        BeginFromBase(dim, ctx);
        return CommandResult.Continue;
    }

    private CommandResult OnPlacePoint(Vec2 point, CommandContext ctx)
    {
        // _base is non-null here because OnPoint returns Cancelled before calling this when it is
        // null.
        var created = _base!.CreateBaseline(point, _stepIndex, ctx.Settings.DimDli);
        created.LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx);
        created.LevelId = ctx.Document.ActiveLevelId;
        ColorCommand.ApplyCurrentColor(created, ctx);
        LinetypeCommand.ApplyCurrentLinetype(created, ctx);
        ctx.AddWithUndo(created, Name);
        ctx.Document.LastLinearDimId = created.Id;
        _stepIndex++;
        _created++;
        // The rubber band stays anchored at the base's Start rather than at the last created
        // dimension, since every baseline shares that origin.
        RubberBandFrom = _base.Start;  // dim gốc (start-start)
        PromptNext();
        return CommandResult.Continue;
    }

    private void BeginFromBase(CadDimension dim, CommandContext ctx)
    {
        _base = dim;
        _stepIndex = 1;
        // Recording the chosen base as LastLinearDimId lets the next run start from it even if no
        // point is placed.
        ctx.Document.LastLinearDimId = dim.Id;
        _phase = Phase.PlacePoints;
        RubberBandFrom = dim.Start;
        PromptNext();
        ctx.Msg($"DIMBASELINE — dim gốc từ Start gốc, offset đường dim {DimDliCommand.FormatDimDli(ctx.Settings.DimDli)}mm/lần");
    }
}

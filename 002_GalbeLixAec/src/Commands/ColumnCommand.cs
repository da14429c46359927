/*
 * Places structural members on the active level: COLUMN creates an AecColumn from one picked
 * centre, and BEAM creates an AecBeam from two picked points. Each command selects its own layer
 * in Start, builds the entity in OnPoint with AddNewWithUndo, and ends as soon as the entity
 * exists.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// <c>COLUMN</c> — đặt cột bằng chỉ tâm, trên layer <c>COLUMN</c> của tầng
/// đang mở.
/// </summary>
public sealed class ColumnCommand : CadCommandBase
{
    public override string Name => "COLUMN";

    public override void Start(CommandContext ctx)
    {
        // Making COLUMN the current layer at Start affects anything drawn during the command; the
        // column itself looks the layer up again when it is created.
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("COLUMN").Id;
        Prompt = "Chỉ tâm cột:";
        ctx.Msg("COLUMN — cột dựng thẳng trong ZalleTia, không cần phần mềm ngoài");
    }

    /// <summary>
    /// A single click is the whole input, so the command completes right after adding the one
    /// column.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        ctx.AddNewWithUndo(new AecColumn
        {
            Center = point,
            LayerId = ctx.Document.GetOrCreateLayer("COLUMN").Id,
            LevelId = ctx.Document.ActiveLevelId,
        }, "COLUMN");

        return CommandResult.Completed;
    }
}

/// <summary>
/// <c>BEAM</c> — đặt dầm bằng điểm đầu và điểm cuối, trên layer <c>BEAM</c>
/// của tầng đang mở.
/// </summary>
public sealed class BeamCommand : CadCommandBase
{
    /// <summary>
    /// Null means the start point has not been picked; once set, the next click finishes the beam.
    /// </summary>
    private Vec2? _a;

    public override string Name => "BEAM";

    public override void Start(CommandContext ctx)
    {
        // Clearing the stored point means every run begins by asking for the start point.
        _a = null;
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("BEAM").Id;
        Prompt = "Điểm đầu dầm:";
        ctx.Msg("BEAM — dầm dựng thẳng trong ZalleTia, không cần phần mềm ngoài");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The first click is only stored and starts the rubber band, so no zero-length beam is
        // created from one point.
        if (_a is null)
        {
            _a = point;
            RubberBandFrom = point;
            Prompt = "Điểm cuối dầm:";
            return CommandResult.Continue;
        }

        // The second click becomes End without a length check, so picking the same point twice
        // still adds a beam.
        ctx.AddNewWithUndo(new AecBeam
        {
            Start = _a.Value,
            End = point,
            LayerId = ctx.Document.GetOrCreateLayer("BEAM").Id,
            LevelId = ctx.Document.ActiveLevelId,
        }, "BEAM");

        return CommandResult.Completed;
    }
}

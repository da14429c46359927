/*
 * Builds an ordinate dimension in two picks: a feature point, then a leader or text point. The
 * axis is inferred from the leader's direction unless the user types X or Y first. The first pick
 * stores the feature and switches to the leader phase. The second pick builds the dimension
 * through the static BuildOrdinateDimension, InferOrdinateX and LeaderElbow helpers. It then
 * applies any forced axis, text options, colour and linetype, and adds the dimension with undo.
 * Start resets all per-run state, so a forced axis or text edit never carries over into the next
 * run.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>DIMORDINATE — feature point → leader point; ghi toạ độ X hoặc Y.</summary>
public sealed class DimOrdinateCommand : CadCommandBase
{
    private enum Phase { Feature, Leader }

    private readonly DimTextOption _textOption = new();
    private Phase _phase;
    private Vec2 _feature;
    /// <summary>
    /// Null means the axis comes from InferOrdinateX. True or false is set by the X or Y keyword
    /// and overrides that inference when the leader point is placed.
    /// </summary>
    private bool? _forceX;

    public override string Name => "DIMORDINATE";

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Typed input only matters after the feature is picked. In the feature phase, text is
        // ignored.
        if (_phase != Phase.Leader)
        {
            return CommandResult.Continue;
        }

        var t = (text ?? "").Trim();
        if (t.Length == 0)
        {
            return CommandResult.Continue;
        }

        // The X/Y keywords are checked only while the text option is not Awaiting. This keeps a
        // reply to an M/T/A follow-up prompt from being read as an axis keyword.
        if (!_textOption.Awaiting)
        {
            if (DimContinueCommand.Key(t, "X", "XDATUM"))
            {
                _forceX = true;
                ctx.Msg("DIMORDINATE: ghi toạ độ X.");
                PromptLeader();
                return CommandResult.Continue;
            }

            if (DimContinueCommand.Key(t, "Y", "YDATUM"))
            {
                _forceX = false;
                ctx.Msg("DIMORDINATE: ghi toạ độ Y.");
                PromptLeader();
                return CommandResult.Continue;
            }
        }

        // Any other text goes to the shared text-option handler. AskMore shows its follow-up
        // prompt, Done returns to the leader prompt, and any other reply shows a usage message.
        // Every branch keeps the command running.
        var optionReply = _textOption.Handle(t, ctx, Name, out var optionPrompt);
        switch (optionReply)
        {
            case DimOptionResult.AskMore:
                Prompt = optionPrompt;
                return CommandResult.Continue;
            case DimOptionResult.Done:
                PromptLeader();
                return CommandResult.Continue;
            default:
                ctx.Msg("DIMORDINATE: chỉ một điểm, hoặc X / Y / M / T / A.");
                return CommandResult.Continue;
        }
    }

    private void PromptLeader()
    {
        Prompt = "Chỉ điểm leader / vị trí text hoặc [X=trục X/Y=trục Y/M=sửa chữ/T=chữ/A=góc chữ]:";
    }

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Feature;
        _forceX = null;
        _textOption.Reset();
        RubberBandFrom = null;
        Prompt = "Chỉ điểm đặc trưng (feature):";
        ctx.Msg("DIMORDINATE — dim toạ độ (X/Y), feature → vị trí leader/text");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        return _phase switch
        {
            Phase.Feature => OnPickFeature(point, ctx),
            Phase.Leader => OnPlaceLeader(point, ctx),
            _ => CommandResult.Cancelled
        };
    }

    private CommandResult OnPickFeature(Vec2 point, CommandContext ctx)
    {
        _feature = point;
        _phase = Phase.Leader;
        // The rubber band is anchored at the feature, so the leader previews from it while the
        // second point is chosen.
        RubberBandFrom = point;
        PromptLeader();
        return CommandResult.Continue;
    }

    private CommandResult OnPlaceLeader(Vec2 point, CommandContext ctx)
    {
        // A leader point on top of the feature gives no direction to infer the axis from. It is
        // rejected and the command stays in the leader phase.
        if (Vec2.Distance(_feature, point) < 1e-9)
        {
            ctx.Msg("DIMORDINATE: chọn điểm leader khác feature.");
            return CommandResult.Continue;
        }

        var dim = BuildOrdinateDimension(_feature, point, ctx);
        // A forced axis replaces the inferred one. The elbow is rebuilt for that axis and the
        // current style is applied again to the modified dimension. DimLinePoint keeps the raw
        // leader pick.
        if (_forceX is { } forceX)
        {
            dim.IsOrdinateX = forceX;
            dim.End = LeaderElbow(_feature, point, forceX);
            DimStyleCommand.ApplyCurrentStyle(dim, ctx);
        }

        _textOption.ApplyTo(dim);
        ColorCommand.ApplyCurrentColor(dim, ctx);
        LinetypeCommand.ApplyCurrentLinetype(dim, ctx);
        ctx.AddWithUndo(dim, Name);
        // The message reports the chosen axis and the measurement with up to two decimals. For
        // example, 3 prints as "X=3" and 12.5 prints as "X=12.5".
        var axis = dim.IsOrdinateX ? "X" : "Y";
        ctx.Msg($"DIMORDINATE — {axis}={dim.Measurement:0.##}");
        return CommandResult.Completed;
    }

    /// <summary>Horizontal leader span → X ordinate; vertical → Y ordinate.</summary>
    public static bool InferOrdinateX(Vec2 feature, Vec2 leaderEnd)
    {
        double dx = Math.Abs(leaderEnd.X - feature.X);
        double dy = Math.Abs(leaderEnd.Y - feature.Y);
        // Ties go to X. Feature (0,0) with leader (5,2) gives dx 5 and dy 2, so X. Leader (2,2) is
        // also X, while (1,4) gives Y.
        return dx >= dy;
    }

    /// <summary>Two-segment leader elbow.</summary>
    public static Vec2 LeaderElbow(Vec2 feature, Vec2 leaderEnd, bool isOrdinateX)
    {
        // The elbow turns the leader into a horizontal-then-vertical path (or the reverse) ending
        // at leaderEnd. Feature (0,0) with leader (5,2) on the X axis gives elbow (5,0). On the Y
        // axis it gives (0,2).
        return isOrdinateX
            ? new Vec2(leaderEnd.X, feature.Y)
            : new Vec2(feature.X, leaderEnd.Y);
    }

    public static CadDimension BuildOrdinateDimension(Vec2 feature, Vec2 leaderEnd, CommandContext ctx)
    {
        var isOrdinateX = InferOrdinateX(feature, leaderEnd);
        var elbow = LeaderElbow(feature, leaderEnd, isOrdinateX);
        // Start holds the feature, End the elbow and DimLinePoint the leader pick. The layer comes
        // from DimlayerCommand and the level from the document's active level.
        var dim = new CadDimension
        {
            Start = feature,
            End = elbow,
            DimLinePoint = leaderEnd,
            IsOrdinate = true,
            IsOrdinateX = isOrdinateX,
            Aligned = false,
            LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx),
            LevelId = ctx.Document.ActiveLevelId,
        };
        DimStyleCommand.ApplyCurrentStyle(dim, ctx);
        return dim;
    }
}

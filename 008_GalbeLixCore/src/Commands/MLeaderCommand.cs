/*
 * Creates one multileader from two clicked points and typed text. The flow has three stages: the
 * arrow point, the landing point, then text (or Enter for the default). These stages are tracked
 * by the two nullable points and _waitingText. ApplyMLeader scales the style's landing length and
 * text height by the resolved multileader scale, builds the entity through TryCreate, applies the
 * current layer, level, color and linetype, then adds it with undo.
 */
using System;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// MLEADER — mũi tên + landing + text.
    /// </summary>
    public sealed class MLeaderCommand : CadCommandBase
    {
        public const string DefaultText = "Note";
        public override string Name => "MLEADER";

        /// <summary>
        /// Stays null until the first click; while _arrow is set and _landing is still null, the
        /// second point is awaited.
        /// </summary>
        private Vec2? _arrow;
        private Vec2? _landing;
        private bool _waitingText;

        public override void Start(CommandContext ctx)
        {
            _arrow = null;
            _landing = null;
            _waitingText = false;
            RubberBandFrom = null;
            Prompt = "Chỉ điểm mũi tên (arrowhead):";
            ctx.Msg("MLEADER — multileader (mũi tên + landing + text)");
        }

        public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        {
            // Once both points are set, further clicks are ignored; only text or Enter can finish
            // the command.
            if (_waitingText)
                return CommandResult.Continue;

            if (_arrow == null)
            {
                _arrow = point;
                // The rubber band previews from the arrow point to the cursor while the landing
                // point is chosen.
                RubberBandFrom = point;
                Prompt = "Chỉ điểm landing / vị trí text:";
                return CommandResult.Continue;
            }

            _landing = point;
            RubberBandFrom = null;
            _waitingText = true;
            // Requests free-text input so the content can be typed as the answer.
            ExpectsFreeText = true;
            Prompt = "Nhập nội dung MLEADER (Enter = Note):";
            return CommandResult.Continue;
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Both points are always set once _waitingText is true, which is what makes the
            // null-forgiving accesses hold.
            if (_waitingText)
                return ApplyMLeader(ctx, _arrow!.Value, _landing!.Value, DefaultText);

            ctx.Msg("MLEADER: cần mũi tên và điểm landing/text.");
            return CommandResult.Cancelled;
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            if (!_waitingText)
                return CommandResult.Continue;

            // Whitespace-only input falls back to DefaultText; any other input is trimmed.
            var content = string.IsNullOrWhiteSpace(text) ? DefaultText : text.Trim();
            return ApplyMLeader(ctx, _arrow!.Value, _landing!.Value, content);
        }

        public static bool TryCreate(
            Vec2 arrow,
            Vec2 landing,
            string text,
            out CadMLeader mleader,
            out string message,
            double? landingLength = null)
        {
            mleader = null!;
            message = "";
            // An arrow and landing closer than 1e-9 are rejected as coincident; mleader is then
            // null despite its non-nullable type.
            if (Vec2.Distance(arrow, landing) < 1e-9)
            {
                message = "MLEADER: mũi tên và điểm landing không được trùng.";
                return false;
            }

            // The 250 landing length applies only when no length is passed, and ApplyMLeader
            // always passes one; null text becomes an empty string.
            mleader = new CadMLeader
            {
                ArrowPoint = arrow,
                LandingPoint = landing,
                LandingLength = landingLength ?? 250.0,
                Text = text ?? ""
            };
            return true;
        }

        public static CommandResult ApplyMLeader(
            CommandContext ctx,
            Vec2 arrow,
            Vec2 landing,
            string text,
            double? landingLength = null)
        {
            var styles = ctx.Document.MLeaderStyles;
            var scale = MLeaderScaleCommand.ResolveMLeaderScale(ctx.Settings);
            // The explicit or style landing length is multiplied by the scale; for example, 250 at
            // scale 2 gives 500.
            var length = (landingLength ?? styles.GetEffectiveLandingLengthMm(250.0)) * scale;
            if (!TryCreate(arrow, landing, text, out var mleader, out var error, length))
            {
                ctx.Msg(error);
                return CommandResult.Cancelled;
            }

            // Text height is set after creation because TryCreate takes no height, and it uses the
            // same scale as the landing length.
            mleader.TextHeight = styles.GetEffectiveTextHeightMm(250.0) * scale;

            mleader.LayerId = TextlayerCommand.ResolveTextLayerId(ctx);
            mleader.LevelId = ctx.Document.ActiveLevelId;
            ColorCommand.ApplyCurrentColor(mleader, ctx);
            LinetypeCommand.ApplyCurrentLinetype(mleader, ctx);
            ctx.AddWithUndo(mleader, "MLEADER");
            ctx.Msg($"MLEADER: text=\"{mleader.Text}\".");
            return CommandResult.Completed;
        }
    }
}

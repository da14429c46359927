/*
 * Implements the LTSCALE command, which shows the current global linetype scale and reads one
 * positive number. That number is written to both the session settings and the document, and then
 * the view is redrawn. The change is pushed as a single undoable step. Empty input keeps the
 * command waiting. Input that is not a number, or is zero or negative, prints a hint and also
 * keeps it waiting. Enter completes without changing anything.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// LTSCALE: global linetype scale. >1 enlarges dash length/spacing on screen.
    /// </summary>
    public sealed class LtScaleCommand : CadCommandBase
    {
        public override string Name => "LTSCALE";

        public override void Start(CommandContext ctx)
        {
            double cur = ctx.Settings.LtScale;
            Prompt = "LTSCALE (hệ số scale nét liền > 0):";
            ctx.Msg("LTSCALE hiện tại: " + FormatLtScale(cur));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string raw = text.Trim();
            if (string.IsNullOrEmpty(raw))
                return CommandResult.Continue;

            if (!NumberInput.TryParse(raw, out double scale))
            {
                ctx.Msg("LTSCALE: nhập số hệ số scale (> 0).");
                return CommandResult.Continue;
            }

            if (scale <= 0.0)
            {
                ctx.Msg("LTSCALE: hệ số scale phải > 0.");
                return CommandResult.Continue;
            }

            // Both old values are captured before the write because settings and document are
            // separate stores that may hold different scales; undo restores each to its own prior
            // value rather than to one shared number.
            double oldLt = ctx.Settings.LtScale;
            double oldDoc = ctx.Document.LtScale;

            ctx.Settings.LtScale = scale;
            ctx.Document.LtScale = scale;

            ctx.Undo.Push(new LambdaUndo("LTSCALE",
                undo: () =>
                {
                    ctx.Settings.LtScale = oldLt;
                    ctx.Document.LtScale = oldDoc;
                    ctx.Redraw();
                },
                redo: () =>
                {
                    ctx.Settings.LtScale = scale;
                    ctx.Document.LtScale = scale;
                    ctx.Redraw();
                }));

            ctx.Msg("LTSCALE: " + FormatLtScale(scale));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return CommandResult.Completed;
        }

        /// <summary>
        /// Keeps at most four decimals and uses invariant digits, so 2.5 gives "2.5", 1.0 gives "1"
        /// and 0.123456 gives "0.1235".
        /// </summary>
        public static string FormatLtScale(double scale)
            => scale.ToString("0.####", CultureInfo.InvariantCulture);
    }
}

/*
 * Sets the current entity linetype scale, a positive double, and records the change on the undo
 * stack. Text must parse through NumberInput and be greater than zero; failures keep the prompt
 * open.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    public sealed class CeLtScaleCommand : CadCommandBase
    {
        public override string Name { get { return "CELTSCALE"; } }

        public override void Start(CommandContext ctx)
        {
            double scale = ctx.Settings.CeLtScale;
            Prompt = "CELTSCALE (hệ số scale nét liền entity hiện tại > 0):";
            ctx.Msg("CELTSCALE hiện tại: " + FormatCeLtScale(scale));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = text.Trim();
            if (string.IsNullOrEmpty(input))
            {
                return CommandResult.Continue;
            }

            double scale;
            if (!NumberInput.TryParse(input, out scale))
            {
                ctx.Msg("CELTSCALE: nhập số hệ số scale (> 0).");
                return CommandResult.Continue;
            }

            // Zero and negative numbers parse fine but are refused here, so the stored scale stays
            // strictly positive.
            if (scale <= 0d)
            {
                ctx.Msg("CELTSCALE: hệ số scale phải > 0.");
                return CommandResult.Continue;
            }

            // The old value must be captured before the assignment below; otherwise the undo
            // delegate would restore the new scale.
            double cu = ctx.Settings.CeLtScale;
            ctx.Settings.CeLtScale = scale;
            // The first delegate restores the previous scale and the second reapplies the new one.
            // Each one calls Redraw itself so the view follows the restored value.
            ctx.Undo.Push(new LambdaUndo("CELTSCALE",
                delegate {
                    ctx.Settings.CeLtScale = cu;
                    ctx.Redraw();
                },
                delegate {
                    ctx.Settings.CeLtScale = scale;
                    ctx.Redraw();
                }));
            ctx.Msg("CELTSCALE: " + FormatCeLtScale(scale));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return CommandResult.Completed;
        }

        public static string FormatCeLtScale(double scale)
        {
            return scale.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Implements LWDEFAULT, which reads a non-negative lineweight typed in the display unit selected
 * by LwunitsCount. The typed value is converted with LineweightDisplay.FromDisplayUnits and stored
 * in DraftingSettings.LwDefault, then the view is redrawn. Zero is accepted, and the prompt
 * presents it as the default choice. Empty input keeps waiting, and Enter completes without
 * change.
 */
using System.Globalization;
using GalbeLix.Core;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>LWDEFAULT</c>: default lineweight when current lineweight is 0.
    /// </summary>
    public sealed class LwDefaultCommand : CadCommandBase
    {
        public override string Name => "LWDEFAULT";

        public override void Start(CommandContext ctx)
        {
            string unit = LineweightDisplay.UnitLabel(ctx.Settings.LwunitsCount);
            Prompt = "LWDEFAULT (" + unit + " > 0, hoặc 0=mặc định):";
            ctx.Msg("LWDEFAULT hiện tại: " + LineweightDisplay.FormatLwDefault(
                ctx.Settings.LwDefault, ctx.Settings.LwunitsCount));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var raw = text.Trim();
            if (string.IsNullOrEmpty(raw))
                return CommandResult.Continue;

            string unit = LineweightDisplay.UnitLabel(ctx.Settings.LwunitsCount);
            // With NumberStyles.Float the invariant attempt accepts "0.25" or "2e-1"; a comma
            // decimal such as "0,25" succeeds only through the current-culture retry when that
            // culture uses a comma separator.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm)
                && !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out mm))
            {
                ctx.Msg("LWDEFAULT: nhập độ dày nét (" + unit + " > 0, hoặc 0=mặc định).");
                return CommandResult.Continue;
            }

            // Zero passes this check; only strictly negative values are refused, and the command
            // stays open.
            if (mm < 0)
            {
                ctx.Msg("LWDEFAULT: độ dày nét phải ≥ 0 (0 = mặc định).");
                return CommandResult.Continue;
            }

            // The input is in display units; conversion to the stored unit happens here, and the
            // echoed text converts it back through FormatLwDefault using the same LwunitsCount.
            double newLw = LineweightDisplay.FromDisplayUnits(mm, ctx.Settings.LwunitsCount);
            ctx.Settings.LwDefault = newLw;
            ctx.Msg("LWDEFAULT: " + LineweightDisplay.FormatLwDefault(newLw, ctx.Settings.LwunitsCount));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
    }
}

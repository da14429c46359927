/*
 * Keeps the TDUSRTIMER setting as any finite number in ctx.Settings.TdusrtimerValue. Start shows
 * the current value in the prompt, OnText parses typed input and calls SetTdusrtimer, and blank
 * input or Enter only reports the current status. SetTdusrtimer and RunTdusrtimer validate with
 * IsValidValue, store the value and call Finish. Finish sets TdusrtimerLastRun, prints the value
 * and redraws. ResolveValue shows DefaultValue for a stored NaN or infinity, and EnsureDefaults
 * makes that replacement permanent.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    // TDUSRTIMER — xử lý command TDUSRTIMER của GalbeLix.Core.
    public sealed class TdusrtimerCommand : CadCommandBase
    {
        /// <summary>
        /// Stands in for a stored NaN or infinity when the value is displayed or repaired.
        /// </summary>
        public const double DefaultValue = 0.0;

        public override string Name { get { return "TDUSRTIMER"; } }

        public override void Start(CommandContext ctx)
        {
            // Only reads the setting; starting the command never writes to it.
            double value = ResolveValue(ctx.Settings);
            Prompt = "TDUSRTIMER user timer <" + FormatNumber(value) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Trimming first means "  " counts as blank, so it reports the status and completes.
            string value = (text == null ? "" : text.Trim());
            if (string.IsNullOrEmpty(value))
            {
                return OnEnter(ctx);
            }

            double parsed;
            if (!TryParseValue(value, out parsed))
            {
                ctx.Msg("TDUSRTIMER: user timer phải là số.");
                // Continue re-prompts; the stored timer is unchanged after bad input such as
                // "12:30".
                return CommandResult.Continue;
            }

            return SetTdusrtimer(parsed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TDUSRTIMER: đã hủy.");
            base.OnCancel(ctx);
        }

        // Báo trạng thái TDUSRTIMER đang có. Không đổi giá trị hoặc GRXML.
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Normalizes an invalid stored value to DefaultValue before printing it.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        // Ghi TDUSRTIMER. Không ghi GRXML.
        public static CommandResult Finish(CommandContext ctx)
        {
            // Relevant only when Finish runs with an invalid stored value, since the setters here
            // store only checked numbers.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.TdusrtimerLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetTdusrtimer(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDUSRTIMER: user timer phải là số.");
                return CommandResult.Continue;
            }

            ctx.Settings.TdusrtimerValue = value;
            return Finish(ctx);
        }

        public static CommandResult RunTdusrtimer(CommandContext ctx)
        {
            // The no-argument form rewrites the resolved current value, so the only visible change
            // is TdusrtimerLastRun becoming true, or a bad value becoming 0.
            return RunTdusrtimer(ResolveValue(ctx.Settings), ctx);
        }

        public static CommandResult RunTdusrtimer(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDUSRTIMER: user timer phải là số.");
                return CommandResult.Continue;
            }

            ctx.Settings.TdusrtimerValue = value;
            return Finish(ctx);
        }

        public static bool TryParseValue(string input, out double value)
        {
            value = 0;
            if (!TryParseDouble(input, out value))
            {
                return false;
            }
            // A successful parse can still fail here, e.g. "NaN" in invariant form.
            return IsValidValue(value);
        }

        public static bool TryParseDouble(string input, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string value2 = input.Trim();
            // Invariant culture is tried before the current one, e.g. "1e3" gives 1000 through the
            // exponent support in NumberStyles.Float, and "2,5" only parses under a comma-decimal
            // culture.
            return double.TryParse(value2, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(value2, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        public static bool IsValidValue(double value)
        {
            // Finite values of any sign are valid, including negatives.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ResolveValue(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TdusrtimerValue))
            {
                return DefaultValue;
            }
            return settings.TdusrtimerValue;
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TdusrtimerValue))
            {
                settings.TdusrtimerValue = DefaultValue;
            }
        }

        public static string FormatNumber(double value)
        {
            // At most four decimals, invariant separator: 1234.56789 prints as "1234.5679".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            // Reads through ResolveValue, so the text can show 0 while the field still holds NaN.
            return "TDUSRTIMER hiện tại: value=" + FormatNumber(ResolveValue(settings)) +
                ", lastRun=" + (settings.TdusrtimerLastRun ? "true" : "false");
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return "TDUSRTIMER = " + FormatNumber(ResolveValue(settings)) + ".";
        }
    }
}

/*
 * Stores CELTOLERANCE as a finite double that is zero or greater, defaulting to 0. Text is parsed
 * with invariant culture and then current culture, checked, and passed to SetCeltolerance.
 * SetCeltolerance writes the value and calls Finish to repair storage, set the last-run flag, echo
 * the value and redraw. Enter only repairs and reports. The prompt and status read through
 * ResolveValue, which shows 0 for an invalid stored value and changes nothing until a report or
 * finish runs.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// AutoCAD CELTOLERANCE — entity tolerance for linetype elements (value ≥ 0).
    /// </summary>
    public sealed class CeltoleranceCommand : CadCommandBase
    {
        public const double DefaultValue = 0d;

        public override string Name { get { return "CELTOLERANCE"; } }

        public override void Start(CommandContext ctx)
        {
            double cur = ResolveValue(ctx.Settings);
            Prompt = "CELTOLERANCE dung sai linetype entity hiện tại <" + FormatNumber(cur) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = (text ?? "").Trim();
            if (input.Length == 0)
            {
                return OnEnter(ctx);
            }

            double value;
            // Non-numeric text and negative numbers both fail here. For example, "-0.5" parses but
            // IsValidValue rejects it, so the prompt stays open.
            if (!TryParseValue(input, out value))
            {
                ctx.Msg("CELTOLERANCE: dung sai phải là số ≥ 0.");
                return CommandResult.Continue;
            }

            return SetCeltolerance(value, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CELTOLERANCE: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.CeltoleranceLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Repeats the validity check so that callers passing values that did not come from
        /// TryParseValue get the same guard.
        /// </summary>
        public static CommandResult SetCeltolerance(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("CELTOLERANCE: dung sai phải là số ≥ 0.");
                return CommandResult.Continue;
            }

            ctx.Settings.CeltoleranceValue = value;
            return Finish(ctx);
        }

        /// <summary>
        /// ResolveValue always gives a valid value, so this re-records the current tolerance and
        /// marks a run.
        /// </summary>
        public static CommandResult RunCeltolerance(CommandContext ctx)
        {
            return RunCeltolerance(ResolveValue(ctx.Settings), ctx);
        }

        public static CommandResult RunCeltolerance(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("CELTOLERANCE: dung sai phải là số ≥ 0.");
                return CommandResult.Continue;
            }

            ctx.Settings.CeltoleranceValue = value;
            return Finish(ctx);
        }

        public static bool TryParseValue(string input, out double value)
        {
            value = DefaultValue;
            if (!TryParseDouble(input, out value))
            {
                return false;
            }

            return IsValidValue(value);
        }

        public static bool TryParseDouble(string input, out double value)
        {
            value = DefaultValue;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string trimmed = input.Trim();
            // Invariant culture is tried first so "0.5" always means one half. The current culture
            // is the fallback for its own decimal separator.
            return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        public static bool IsValidValue(double value)
        {
            // NaN compares false with 0, so the first test already rejects it. Positive infinity
            // passes that test and is stopped by IsInfinity.
            return value >= 0d && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ResolveValue(DraftingSettings settings)
        {
            if (!IsValidValue(settings.CeltoleranceValue))
            {
                return DefaultValue;
            }

            return settings.CeltoleranceValue;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidValue(settings.CeltoleranceValue))
            {
                settings.CeltoleranceValue = DefaultValue;
            }
        }

        public static string FormatNumber(double value)
        {
            // Rounds to four decimals for display only, while the stored value keeps full
            // precision. For example, 0.12345678 prints "0.1235".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            return "CELTOLERANCE hiện tại: value=" + FormatNumber(ResolveValue(settings))
                + ", lastRun=" + (settings.CeltoleranceLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "CELTOLERANCE = " + FormatNumber(ResolveValue(settings)) + ".";
        }
    }
}

/*
 * Keeps the TDINDWG setting as a finite, non-negative number in ctx.Settings.TdindwgValue. Start
 * shows the current value in the prompt, and OnText parses typed text and passes it to SetTdindwg.
 * An empty entry goes through OnEnter to ReportCurrent instead. Each write checks the value with
 * IsValidValue and then calls Finish, which sets TdindwgLastRun, prints the recorded value and
 * asks for a redraw. Reads go through ResolveValue, so a stored NaN, infinity or negative number
 * is shown as DefaultValue.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    // TDINDWG — xử lý command TDINDWG của GalbeLix.Core.
    public sealed class TdindwgCommand : CadCommandBase
    {
        /// <summary>
        /// Fallback that is shown, or written back, whenever TdindwgValue fails IsValidValue.
        /// </summary>
        public const double DefaultValue = 0.0;

        public override string Name { get { return "TDINDWG"; } }

        public override void Start(CommandContext ctx)
        {
            // ResolveValue only reads, so starting the command leaves a bad stored value
            // untouched; ReportCurrent and Finish are the calls that repair it.
            double value = ResolveValue(ctx.Settings);
            Prompt = "TDINDWG total editing time <" + FormatNumber(value) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null and whitespace-only input both become "" here, so either one reports the
            // current value and completes instead of failing to parse.
            string value = (text == null ? "" : text.Trim());
            if (string.IsNullOrEmpty(value))
            {
                return OnEnter(ctx);
            }

            double parsed;
            if (!TryParseValue(value, out parsed))
            {
                ctx.Msg("TDINDWG: thời gian chỉnh sửa phải là số ≥ 0.");
                // Continue keeps the command waiting for another entry, so "-2" or "abc" prompts
                // again and leaves the setting unchanged.
                return CommandResult.Continue;
            }

            return SetTdindwg(parsed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TDINDWG: đã hủy.");
            base.OnCancel(ctx);
        }

        // Báo trạng thái TDINDWG đang có. Không đổi giá trị hoặc GRXML.
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Repairs an invalid stored value to DefaultValue before printing, so the status shown
            // and the setting agree.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        // Ghi TDINDWG. Không ghi GRXML.
        public static CommandResult Finish(CommandContext ctx)
        {
            // Does nothing after SetTdindwg or RunTdindwg, because they store a checked value; it
            // matters only when Finish is called directly while the stored value is invalid.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.TdindwgLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetTdindwg(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDINDWG: thời gian chỉnh sửa phải là số ≥ 0.");
                return CommandResult.Continue;
            }

            ctx.Settings.TdindwgValue = value;
            return Finish(ctx);
        }

        public static CommandResult RunTdindwg(CommandContext ctx)
        {
            // Re-records the current value, or DefaultValue if the stored one is invalid, which
            // sets TdindwgLastRun without changing the number.
            return RunTdindwg(ResolveValue(ctx.Settings), ctx);
        }

        public static CommandResult RunTdindwg(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDINDWG: thời gian chỉnh sửa phải là số ≥ 0.");
                return CommandResult.Continue;
            }

            ctx.Settings.TdindwgValue = value;
            return Finish(ctx);
        }

        public static bool TryParseValue(string input, out double value)
        {
            value = 0;
            // On a false return the out value may still hold the parsed number, but every caller
            // here ignores it.
            if (!TryParseDouble(input, out value))
            {
                return false;
            }
            // Rejects numbers that parse but are unusable, e.g. "-1", or "NaN" (the invariant NaN
            // symbol).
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
            // Invariant culture is tried first, so "1.5" always means one and a half. The current
            // culture is only a fallback: "1,5" fails the invariant parse, because Float style
            // does not allow thousands separators, but reads as 1.5 under a culture whose decimal
            // separator is a comma.
            return double.TryParse(value2, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(value2, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        public static bool IsValidValue(double value)
        {
            // Zero is accepted and negatives are not; NaN and both infinities are also excluded.
            return value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ResolveValue(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TdindwgValue))
            {
                return DefaultValue;
            }
            return settings.TdindwgValue;
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TdindwgValue))
            {
                settings.TdindwgValue = DefaultValue;
            }
        }

        public static string FormatNumber(double value)
        {
            // Invariant culture with up to four optional decimals, e.g. 12.345678 prints as
            // "12.3457" and 3.0 as "3".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            // Uses ResolveValue, so an invalid stored value prints as 0; lastRun prints as
            // lowercase true or false.
            return "TDINDWG hiện tại: value=" + FormatNumber(ResolveValue(settings)) +
                ", lastRun=" + (settings.TdindwgLastRun ? "true" : "false");
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return "TDINDWG = " + FormatNumber(ResolveValue(settings)) + ".";
        }
    }
}

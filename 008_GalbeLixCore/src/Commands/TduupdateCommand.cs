/*
 * Keeps the TDUUPDATE setting as any finite double in ctx.Settings.TduupdateValue. Start shows the
 * resolved current value in the prompt, and OnText parses input and passes it to SetTduupdate. An
 * empty entry goes through OnEnter to ReportCurrent. Both SetTduupdate and RunTduupdate reject NaN
 * and infinities, then store the value and call Finish. Finish marks TduupdateLastRun, prints the
 * recorded value and redraws. ResolveValue and EnsureDefaults share the rule that an invalid
 * stored value means DefaultValue; the first only reads, the second writes it back.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    // TDUUPDATE — xử lý command TDUUPDATE của GalbeLix.Core.
    public sealed class TduupdateCommand : CadCommandBase
    {
        /// <summary>
        /// Used whenever the stored TduupdateValue is NaN or infinite.
        /// </summary>
        public const double DefaultValue = 0.0;

        public override string Name { get { return "TDUUPDATE"; } }

        public override void Start(CommandContext ctx)
        {
            // No settings change happens on Start, even if the stored value is invalid.
            double value = ResolveValue(ctx.Settings);
            Prompt = "TDUUPDATE (thời gian cập nhật người dùng) <" + FormatNumber(value) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Treats null and whitespace the same as Enter: report the status and complete.
            string value = (text == null ? "" : text.Trim());
            if (string.IsNullOrEmpty(value))
            {
                return OnEnter(ctx);
            }

            double parsed;
            if (!TryParseValue(value, out parsed))
            {
                ctx.Msg("TDUUPDATE: giá trị phải là số hữu hạn.");
                // Keeps the command active so a corrected number can be entered.
                return CommandResult.Continue;
            }

            return SetTduupdate(parsed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TDUUPDATE: đã hủy.");
            base.OnCancel(ctx);
        }

        // Báo trạng thái TDUUPDATE đang có. Không đổi giá trị hoặc GRXML.
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Repairs the field before printing, so a stored NaN is both shown and saved as 0.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        // Ghi TDUUPDATE. Không ghi GRXML.
        public static CommandResult Finish(CommandContext ctx)
        {
            // Has effect only if Finish is called directly while the stored value is invalid.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.TduupdateLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetTduupdate(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDUUPDATE: giá trị phải là số hữu hạn.");
                return CommandResult.Continue;
            }

            ctx.Settings.TduupdateValue = value;
            return Finish(ctx);
        }

        public static CommandResult RunTduupdate(CommandContext ctx)
        {
            // Re-applies the resolved current value, which sets TduupdateLastRun and may turn an
            // invalid value into 0.
            return RunTduupdate(ResolveValue(ctx.Settings), ctx);
        }

        public static CommandResult RunTduupdate(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDUUPDATE: giá trị phải là số hữu hạn.");
                return CommandResult.Continue;
            }

            ctx.Settings.TduupdateValue = value;
            return Finish(ctx);
        }

        public static bool TryParseValue(string input, out double value)
        {
            value = 0;
            if (!TryParseDouble(input, out value))
            {
                return false;
            }
            // Rejects parsed non-finite results, e.g. "-Infinity".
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
            // The invariant parse goes first so dot decimals are stable; the current culture is a
            // fallback, e.g. "3,5" reads as 3.5 only where the comma is the decimal separator.
            return double.TryParse(value2, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(value2, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        public static bool IsValidValue(double value)
        {
            // Negative and zero values pass; only NaN and infinities fail.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ResolveValue(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TduupdateValue))
            {
                return DefaultValue;
            }
            return settings.TduupdateValue;
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TduupdateValue))
            {
                settings.TduupdateValue = DefaultValue;
            }
        }

        public static string FormatNumber(double value)
        {
            // Rounds for display to four decimals with a dot, e.g. -0.00004 prints as "-0".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            // Shows the resolved value, never the raw NaN or infinity.
            return "TDUUPDATE hiện tại: value=" + FormatNumber(ResolveValue(settings)) +
                ", lastRun=" + (settings.TduupdateLastRun ? "true" : "false");
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return "TDUUPDATE = " + FormatNumber(ResolveValue(settings)) + ".";
        }
    }
}

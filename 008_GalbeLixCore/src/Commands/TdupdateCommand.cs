/*
 * Keeps the TDUPDATE setting as any finite double in ctx.Settings.TdupdateValue. Start shows the
 * current value in the prompt, OnText turns text into a number and calls SetTdupdate, and Enter or
 * blank text only reports the status. Writes from SetTdupdate or RunTdupdate must pass
 * IsValidValue and then go through Finish, which marks TdupdateLastRun, prints the value and
 * requests a redraw. Display goes through ResolveValue, which swaps an invalid stored value for
 * DefaultValue, while EnsureDefaults writes that default back.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    // TDUPDATE — xử lý command TDUPDATE của GalbeLix.Core.
    public sealed class TdupdateCommand : CadCommandBase
    {
        /// <summary>
        /// Used in place of a stored NaN or infinity, both when printing and when repairing the
        /// field.
        /// </summary>
        public const double DefaultValue = 0.0;

        public override string Name { get { return "TDUPDATE"; } }

        public override void Start(CommandContext ctx)
        {
            // Does not modify settings; a bad stored value is only corrected once ReportCurrent or
            // Finish runs.
            double value = ResolveValue(ctx.Settings);
            Prompt = "TDUPDATE (thời gian cập nhật) <" + FormatNumber(value) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null becomes "", so a missing argument reports the status just as pressing Enter
            // does.
            string value = (text == null ? "" : text.Trim());
            if (string.IsNullOrEmpty(value))
            {
                return OnEnter(ctx);
            }

            double parsed;
            if (!TryParseValue(value, out parsed))
            {
                ctx.Msg("TDUPDATE: giá trị phải là số hữu hạn.");
                // Invalid text keeps the prompt active instead of ending the command.
                return CommandResult.Continue;
            }

            return SetTdupdate(parsed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TDUPDATE: đã hủy.");
            base.OnCancel(ctx);
        }

        // Báo trạng thái TDUPDATE đang có. Không đổi giá trị hoặc GRXML.
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Writes DefaultValue back if needed, so the report reflects the repaired setting.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        // Ghi TDUPDATE. Không ghi GRXML.
        public static CommandResult Finish(CommandContext ctx)
        {
            // The repair here is reached only if Finish is called directly with a bad stored
            // value; the callers in this class validate first.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.TdupdateLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetTdupdate(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDUPDATE: giá trị phải là số hữu hạn.");
                return CommandResult.Continue;
            }

            ctx.Settings.TdupdateValue = value;
            return Finish(ctx);
        }

        public static CommandResult RunTdupdate(CommandContext ctx)
        {
            // Re-records the resolved current value, setting TdupdateLastRun without changing the
            // number.
            return RunTdupdate(ResolveValue(ctx.Settings), ctx);
        }

        public static CommandResult RunTdupdate(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDUPDATE: giá trị phải là số hữu hạn.");
                return CommandResult.Continue;
            }

            ctx.Settings.TdupdateValue = value;
            return Finish(ctx);
        }

        public static bool TryParseValue(string input, out double value)
        {
            value = 0;
            if (!TryParseDouble(input, out value))
            {
                return false;
            }
            // Parsed values still go through the finiteness check, e.g. "Infinity" parses but is
            // refused here.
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
            // Order matters: the invariant parse wins for dot decimals, and the current culture is
            // only consulted when that fails, e.g. for "0,75" where a comma is the decimal
            // separator.
            return double.TryParse(value2, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(value2, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        public static bool IsValidValue(double value)
        {
            // Negative values are accepted; only NaN and infinities fail.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ResolveValue(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TdupdateValue))
            {
                return DefaultValue;
            }
            return settings.TdupdateValue;
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TdupdateValue))
            {
                settings.TdupdateValue = DefaultValue;
            }
        }

        public static string FormatNumber(double value)
        {
            // Dot decimal separator and at most four decimals, e.g. 0.123456 prints as "0.1235".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            // The value comes from ResolveValue, so an invalid stored value prints as 0 without
            // being changed.
            return "TDUPDATE hiện tại: value=" + FormatNumber(ResolveValue(settings)) +
                ", lastRun=" + (settings.TdupdateLastRun ? "true" : "false");
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return "TDUPDATE = " + FormatNumber(ResolveValue(settings)) + ".";
        }
    }
}

/*
 * Holds the hatch pattern scale, a strictly positive finite double, in
 * DraftingSettings.HpscaleValue. Typed text is parsed and range-checked by TryParseValue and then
 * passed to SetHpscale. RunHpscale takes a number directly. Both SetHpscale and RunHpscale refuse
 * bad values with a message and a Continue result. Each accepted value goes through Finish, which
 * repairs the setting, sets HpscaleLastRun, prints the scale rounded for display and requests a
 * redraw. ResolveValue reads with a fallback to 1.0 and leaves settings unchanged, while
 * EnsureDefaults writes 1.0 over an invalid stored value.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class HpscaleCommand : CadCommandBase
    {
        /// <summary>
        /// Used whenever the stored scale is zero, negative, NaN or infinite.
        /// </summary>
        public const double DefaultValue = 1.0;

        public override string Name => "HPSCALE";

        public override void Start(CommandContext ctx)
        {
            double current = ResolveValue(ctx.Settings);
            // The prompt shows the rounded scale, so a stored 0.123456 appears as 0.1235 even
            // though the full value is kept.
            Prompt = $"HPSCALE hatch pattern scale <{FormatNumber(current)}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // TryParseValue both parses and range-checks, so "0" and "-2" get the same error as
            // unreadable text.
            if (!TryParseValue(t, out double value))
            {
                ctx.Msg("HPSCALE: hệ số scale hatch phải là số > 0.");
                return CommandResult.Continue;
            }

            return SetHpscale(value, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPSCALE: đã hủy.");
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
            ctx.Settings.HpscaleLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetHpscale(double value, CommandContext ctx)
        {
            // Validation here covers callers that pass a number without going through
            // TryParseValue.
            if (!IsValidValue(value))
            {
                ctx.Msg("HPSCALE: hệ số scale hatch phải là số > 0.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpscaleValue = value;
            return Finish(ctx);
        }

        public static CommandResult RunHpscale(CommandContext ctx)
        {
            double current = ResolveValue(ctx.Settings);
            // Re-applies the resolved current scale, which turns an invalid stored value into 1.0
            // and marks the command as run.
            return RunHpscale(current, ctx);
        }

        public static CommandResult RunHpscale(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("HPSCALE: hệ số scale hatch phải là số > 0.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpscaleValue = value;
            return Finish(ctx);
        }

        public static bool TryParseValue(string input, out double value)
        {
            value = 0;
            // A parse failure returns false immediately; a parsed but non-positive number fails
            // the range check below.
            if (!TryParseDouble(input, out value))
                return false;
            return IsValidValue(value);
        }

        /// <summary>Parses positive floating-point hatch scale input.</summary>
        /// <param name="input">Thuộc tính nhập.</param>
        /// <param name="value">Giá trị số.</param>
        /// <returns>Kết quả xử lý.</returns>
        public static bool TryParseDouble(string input, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string raw = input.Trim();
            // Invariant culture is tried first. NumberStyles.Float allows no thousands separators,
            // so "2,5" fails there and is then read through the current culture, where a comma
            // decimal separator yields 2.5.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// The value &gt; 0 test rejects zero, negatives and NaN; the explicit checks also exclude
        /// positive infinity.
        /// </summary>
        public static bool IsValidValue(double value)
            => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);

        public static double ResolveValue(DraftingSettings settings)
        {
            if (!IsValidValue(settings.HpscaleValue))
                return DefaultValue;
            return settings.HpscaleValue;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidValue(settings.HpscaleValue))
                settings.HpscaleValue = DefaultValue;
        }

        /// <summary>
        /// Display only: rounds to four decimals and drops trailing zeros, so 1.0 shows as "1" and
        /// 0.25 as "0.25".
        /// </summary>
        public static string FormatNumber(double value)
            => value.ToString("0.####", CultureInfo.InvariantCulture);

        public static string FormatStatus(DraftingSettings settings)
            => "HPSCALE hiện tại: value=" + FormatNumber(ResolveValue(settings))
               + ", lastRun=" + (settings.HpscaleLastRun ? "true" : "false");

        public static string FormatRecorded(DraftingSettings settings)
            => "HPSCALE = " + FormatNumber(ResolveValue(settings)) + " (HATCH dùng).";
    }
}

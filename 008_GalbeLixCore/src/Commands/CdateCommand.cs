/*
 * Stores CDATE as a double that may be any finite number, defaulting to 0. Text is parsed with
 * invariant culture and then current culture, and NaN and infinities are refused. An accepted
 * value goes to SetCdate, which writes it and calls Finish to repair storage, set the last-run
 * flag, echo the value and redraw. Enter only repairs and reports the current value. The prompt
 * and status read through ResolveValue, which substitutes 0 for a non-finite stored value without
 * changing storage.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    public sealed class CdateCommand : CadCommandBase
    {
        public const double DefaultValue = 0d;

        public override string Name { get { return "CDATE"; } }

        public override void Start(CommandContext ctx)
        {
            double cur = ResolveValue(ctx.Settings);
            // FormatNumber keeps at most four decimals, so the prompt may show a rounded form of
            // the stored value.
            Prompt = "CDATE calendar date <" + FormatNumber(cur) + ">:";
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
            // Fails both on text that is not a number and on text that parses to NaN or an
            // infinity.
            if (!TryParseValue(input, out value))
            {
                ctx.Msg("CDATE: giá trị ngày giờ phải là số.");
                return CommandResult.Continue;
            }

            return SetCdate(value, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CDATE: đã hủy.");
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
            ctx.Settings.CdateLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// SetCdate and RunCdate(double, ...) run the same check, store and finish sequence; OnText
        /// goes through SetCdate.
        /// </summary>
        public static CommandResult SetCdate(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("CDATE: giá trị ngày giờ phải là số.");
                return CommandResult.Continue;
            }

            ctx.Settings.CdateValue = value;
            return Finish(ctx);
        }

        public static CommandResult RunCdate(CommandContext ctx)
        {
            return RunCdate(ResolveValue(ctx.Settings), ctx);
        }

        public static CommandResult RunCdate(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("CDATE: giá trị ngày giờ phải là số.");
                return CommandResult.Continue;
            }

            ctx.Settings.CdateValue = value;
            return Finish(ctx);
        }

        public static bool TryParseValue(string input, out double value)
        {
            value = DefaultValue;
            if (!TryParseDouble(input, out value))
            {
                return false;
            }

            // Text such as "NaN" or "Infinity" can parse as a double, so this finite check is what
            // rejects it.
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
            // Invariant culture comes first, so "1.5" always means one and a half. Under a
            // comma-decimal current culture, "1,5" fails the invariant parse because
            // NumberStyles.Float allows no thousands separators, and then reads as 1.5.
            return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        public static bool IsValidValue(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ResolveValue(DraftingSettings settings)
        {
            if (!IsValidValue(settings.CdateValue))
            {
                return DefaultValue;
            }

            return settings.CdateValue;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidValue(settings.CdateValue))
            {
                settings.CdateValue = DefaultValue;
            }
        }

        public static string FormatNumber(double value)
        {
            // "0.####" drops trailing zeros and rounds to four decimals. For example, 2.5 prints
            // "2.5" and 1.234567 prints "1.2346".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            return "CDATE hiện tại: value=" + FormatNumber(ResolveValue(settings))
                + ", lastRun=" + (settings.CdateLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "CDATE = " + FormatNumber(ResolveValue(settings)) + ".";
        }
    }
}

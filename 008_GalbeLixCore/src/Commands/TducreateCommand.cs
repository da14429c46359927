/*
 * Keeps the TDUCREATE setting as any finite number, negatives included, in
 * ctx.Settings.TducreateValue. Start puts the current value into the prompt, and OnText parses
 * input and passes it to SetTducreate. Blank input goes through OnEnter to ReportCurrent.
 * SetTducreate and both RunTducreate overloads check the value with IsValidValue before storing it
 * and calling Finish. Finish sets TducreateLastRun, prints the recorded value and redraws.
 * ResolveValue shows DefaultValue in place of a stored NaN or infinity, while EnsureDefaults
 * writes that default back into the settings.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    // TDUCREATE — xử lý command TDUCREATE của GalbeLix.Core.
    public sealed class TducreateCommand : CadCommandBase
    {
        /// <summary>
        /// Replaces a stored NaN or infinity, both on display and when EnsureDefaults repairs the
        /// field.
        /// </summary>
        public const double DefaultValue = 0.0;

        public override string Name { get { return "TDUCREATE"; } }

        public override void Start(CommandContext ctx)
        {
            // Read-only lookup: opening the prompt does not rewrite an invalid stored value.
            double value = ResolveValue(ctx.Settings);
            Prompt = "TDUCREATE UTC create time (Julian) <" + FormatNumber(value) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // A null argument is treated like empty input rather than failing on Trim.
            string value = (text == null ? "" : text.Trim());
            if (string.IsNullOrEmpty(value))
            {
                return OnEnter(ctx);
            }

            double parsed;
            if (!TryParseValue(value, out parsed))
            {
                ctx.Msg("TDUCREATE: thời gian tạo UTC phải là số (Julian).");
                // Continue leaves the command open, so the user can retype after e.g. "abc" or
                // "NaN".
                return CommandResult.Continue;
            }

            return SetTducreate(parsed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TDUCREATE: đã hủy.");
            base.OnCancel(ctx);
        }

        // Báo trạng thái TDUCREATE đang có. Không đổi giá trị hoặc GRXML.
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Fixes an invalid stored value in place first, so the printed status matches what is
            // stored afterwards.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        // Ghi TDUCREATE. Không ghi GRXML.
        public static CommandResult Finish(CommandContext ctx)
        {
            // Only has an effect when Finish is reached with an invalid stored value; SetTducreate
            // and RunTducreate store a checked one first.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.TducreateLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetTducreate(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDUCREATE: thời gian tạo UTC phải là số (Julian).");
                return CommandResult.Continue;
            }

            ctx.Settings.TducreateValue = value;
            return Finish(ctx);
        }

        public static CommandResult RunTducreate(CommandContext ctx)
        {
            // With no argument, re-stores the resolved current value, so TducreateLastRun becomes
            // true while the number stays the same (or becomes 0 if it was invalid).
            return RunTducreate(ResolveValue(ctx.Settings), ctx);
        }

        public static CommandResult RunTducreate(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("TDUCREATE: thời gian tạo UTC phải là số (Julian).");
                return CommandResult.Continue;
            }

            ctx.Settings.TducreateValue = value;
            return Finish(ctx);
        }

        public static bool TryParseValue(string input, out double value)
        {
            value = 0;
            if (!TryParseDouble(input, out value))
            {
                return false;
            }
            // Unlike TDINDWG, negative numbers pass here; only NaN and infinities fail.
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
            // Tries invariant parsing first, then the current culture; e.g. "-3,25" is rejected by
            // the invariant parse but gives -3.25 where the comma is the decimal separator.
            return double.TryParse(value2, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(value2, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        public static bool IsValidValue(double value)
        {
            // Accepts any finite double, so -1 and 0 are both valid.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ResolveValue(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TducreateValue))
            {
                return DefaultValue;
            }
            return settings.TducreateValue;
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidValue(settings.TducreateValue))
            {
                settings.TducreateValue = DefaultValue;
            }
        }

        public static string FormatNumber(double value)
        {
            // Rounds to at most four decimals with a dot separator: 7.000049 prints as "7", and
            // 2.5 as "2.5".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            // Prints DefaultValue in place of an invalid stored value, even though FormatStatus
            // itself changes nothing.
            return "TDUCREATE hiện tại: value=" + FormatNumber(ResolveValue(settings)) +
                ", lastRun=" + (settings.TducreateLastRun ? "true" : "false");
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return "TDUCREATE = " + FormatNumber(ResolveValue(settings)) + ".";
        }
    }
}

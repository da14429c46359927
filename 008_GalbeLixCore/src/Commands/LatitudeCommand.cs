// ============================================================
//  LatitudeCommand.cs
//  LATITUDE — vĩ độ mô phỏng (double). DefaultValue 37.795. Ctx.Settings.LatitudeLastRun.
//  Lưu DraftingSettings.LatitudeValue — MVP PARTIAL
// ============================================================
using System;
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// LATITUDE — vĩ độ mô phỏng.
    /// </summary>
    public sealed class LatitudeCommand : CadCommandBase
    {
        /// <summary>
        /// Fallback latitude used whenever the stored LatitudeValue is NaN or infinite.
        /// ResolveValue substitutes it when reading, and EnsureDefaults writes it back into the
        /// settings.
        /// </summary>
        public const double DefaultValue = 37.795;

        public override string Name => "LATITUDE";

        /// <summary>
        /// Start only reads settings. The prompt default comes from ResolveValue, so a NaN stored
        /// value shows as &lt;37.795&gt;. The stored value is not overwritten until Enter or a
        /// successful set runs EnsureDefaults.
        /// </summary>
        public override void Start(CommandContext ctx)
        {
            double current = ResolveValue(ctx.Settings);
            Prompt = "LATITUDE vĩ độ <" + FormatNumber(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        /// <summary>
        /// Blank or null input behaves like Enter and reports the current value. Unparsable text
        /// prints the error and returns Continue instead of Completed, leaving settings untouched.
        /// </summary>
        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return OnEnter(ctx);
            }

            double value;
            if (!TryParseValue(trimmed, out value))
            {
                ctx.Msg("LATITUDE: vĩ độ phải là số.");
                return CommandResult.Continue;
            }

            return SetLatitude(value, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("LATITUDE: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>
        /// EnsureDefaults runs first, so a non-finite stored value is replaced by DefaultValue
        /// before the status line is printed.
        /// </summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// Shared tail of every successful set: it repairs the stored value if needed, marks
        /// LatitudeLastRun, prints the recorded value and requests a redraw.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.LatitudeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// The value is checked again here because callers may pass a double directly, such as
        /// double.NaN, without going through TryParseValue.
        /// </summary>
        public static CommandResult SetLatitude(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("LATITUDE: vĩ độ phải là số.");
                return CommandResult.Continue;
            }

            // ToaDoDiaLy.DatViDo receives the document and settings together with the value.
            // Finish then reads the value back through ResolveValue for its message.
            ToaDoDiaLy.DatViDo(ctx.Document, ctx.Settings, value);
            return Finish(ctx);
        }

        /// <summary>
        /// Re-applies the resolved stored value, or DefaultValue when the stored one is not finite,
        /// through the same path as an explicit value.
        /// </summary>
        public static CommandResult RunLatitude(CommandContext ctx)
        {
            return RunLatitude(ResolveValue(ctx.Settings), ctx);
        }

        public static CommandResult RunLatitude(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("LATITUDE: vĩ độ phải là số.");
                return CommandResult.Continue;
            }

            ToaDoDiaLy.DatViDo(ctx.Document, ctx.Settings, value);
            return Finish(ctx);
        }

        /// <summary>
        /// Succeeds only when the text parses and the result is finite. Inputs such as "NaN" or
        /// "Infinity", which the invariant double.TryParse accepts, are rejected here.
        /// </summary>
        public static bool TryParseValue(string input, out double value)
        {
            value = 0.0;
            if (!TryParseDouble(input, out value))
            {
                return false;
            }
            return IsValidValue(value);
        }

        /// <summary>
        /// Invariant culture is tried first, then the current culture. NumberStyles.Float has no
        /// thousands separator, so "37,5" fails the invariant parse but reads as 37.5 under a
        /// culture whose decimal separator is a comma, while "1e1" gives 10.
        /// </summary>
        public static bool TryParseDouble(string input, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            string trimmed = input.Trim();

            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return true;
            return false;
        }

        /// <summary>
        /// Only NaN and the infinities fail; no latitude range is enforced, so 120 or -500 count as
        /// valid.
        /// </summary>
        public static bool IsValidValue(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ResolveValue(DraftingSettings settings)
        {
            if (!IsValidValue(settings.LatitudeValue))
            {
                return DefaultValue;
            }
            return settings.LatitudeValue;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidValue(settings.LatitudeValue))
            {
                settings.LatitudeValue = DefaultValue;
            }
        }

        /// <summary>
        /// Invariant format with up to four decimals and no trailing zeros: 37.795 prints as
        /// "37.795", 12.0 as "12" and 10.123456 as "10.1235".
        /// </summary>
        public static string FormatNumber(double value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows the resolved value rather than the raw field, so a NaN in settings is reported as
        /// 37.795, alongside the LatitudeLastRun flag.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
        {
            return "LATITUDE hiện tại: value=" + FormatNumber(ResolveValue(settings))
                + ", lastRun=" + (settings.LatitudeLastRun ? "true" : "false");
        }

        /// <summary>
        /// Like FormatStatus, this goes through ResolveValue, so the message matches what
        /// EnsureDefaults has just stored.
        /// </summary>
        public static string FormatRecorded(DraftingSettings settings)
        {
            return "LATITUDE = " + FormatNumber(ResolveValue(settings))
                + " (GEOGRAPHICLOCATION dùng).";
        }
    }
}

/*
 * Lets the user view or set one floating-point setting, GfclrlumValue, on the shared
 * DraftingSettings. It can be driven interactively through Start, OnText and OnEnter, or called
 * directly through the static SetGfclrlum and RunGfclrlum entry points. Typed text is parsed as a
 * double and accepted only if it is finite. The value is then stored, and Finish writes a fallback
 * over any invalid stored value, sets GfclrlumLastRun, prints the recorded value and asks for a
 * redraw. Reads go through ResolveValue, which substitutes DefaultValue for NaN or infinity
 * without writing it back; EnsureDefaults is the step that persists that fallback.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands
{
    public sealed class GfclrlumCommand : CadCommandBase
    {
        /// <summary>
        /// Fallback used whenever the stored value is NaN or infinite. Finiteness is the only
        /// check, so negative or very large values such as -3 or 1e6 are stored as given.
        /// </summary>
        public const double DefaultValue = 1.0;

        public override string Name => "GFCLRLUM";

        public override void Start(CommandContext ctx)
        {
            // Start only reads the setting. An invalid stored value shows as 1 in the prompt but
            // stays unchanged in the settings until ReportCurrent or Finish runs EnsureDefaults.
            var value = ResolveValue(ctx.Settings);

            Prompt = $"GFCLRLUM độ sáng màu gradient <{FormatNumber(value)}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            // Null or blank input behaves like pressing Enter: it reports the current value and
            // completes without changing anything.
            if (trimmed.Length == 0) return OnEnter(ctx);

            if (!TryParseValue(trimmed, out var value))
            {
                ctx.Msg("GFCLRLUM: độ sáng màu gradient phải là số.");
                // Continue keeps the command waiting for input, so text like "abc" lets the user
                // type again instead of ending the command.
                return CommandResult.Continue;
            }

            return SetGfclrlum(value, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("GFCLRLUM: đã hủy.");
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

            // The flag is only ever set to true here; nothing in this class clears it.
            // FormatStatus reports it, but FormatRecorded does not.
            ctx.Settings.GfclrlumLastRun = true;

            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetGfclrlum(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("GFCLRLUM: độ sáng màu gradient phải là số.");
                return CommandResult.Continue;
            }

            ctx.Settings.GfclrlumValue = value;
            return Finish(ctx);
        }

        public static CommandResult RunGfclrlum(CommandContext ctx)
        {
            return RunGfclrlum(ResolveValue(ctx.Settings), ctx);
        }

        public static CommandResult RunGfclrlum(double value, CommandContext ctx)
        {
            if (!IsValidValue(value))
            {
                ctx.Msg("GFCLRLUM: độ sáng màu gradient phải là số.");
                return CommandResult.Continue;
            }

            ctx.Settings.GfclrlumValue = value;
            return Finish(ctx);
        }

        public static bool TryParseValue(string input, out double value)
        {
            value = 0;

            // The invariant culture is tried first, then the current culture. "0,5" fails the
            // invariant parse because NumberStyles.Float allows no group separator, but it becomes
            // 0.5 under a culture that uses a decimal comma. Exponent input like "1e3" gives 1000.
            if (!TryParseDouble(input, out value)) return false;
            // The invariant parse accepts "NaN" and "Infinity", so this finiteness check is what
            // turns them into a parse failure.
            return IsValidValue(value);
        }

        public static bool TryParseDouble(string input, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            return double.TryParse(
                t,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value)
                || double.TryParse(
                    t,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out value);
        }

        public static bool IsValidValue(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double ResolveValue(DraftingSettings settings)
        {
            var value = settings.GfclrlumValue;
            return IsValidValue(value) ? value : DefaultValue;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidValue(settings.GfclrlumValue))
            {
                settings.GfclrlumValue = DefaultValue;
            }
        }

        public static string FormatNumber(double value)
        {
            // Output has at most four decimals and always uses a period, with trailing zeros
            // dropped: 2.0 gives "2", 0.5 gives "0.5" and 1.23456 gives "1.2346".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            var value = ResolveValue(settings);
            return $"GFCLRLUM hiện tại: value={FormatNumber(value)}, lastRun={(settings.GfclrlumLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"GFCLRLUM = {FormatNumber(ResolveValue(settings))}.";
        }
    }
}

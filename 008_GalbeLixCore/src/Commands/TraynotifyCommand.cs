/*
 * Shows or changes TRAYNOTIFY, a setting held in DraftingSettings.TraynotifyCount that accepts
 * only 0 or 1 and falls back to 1. User text is checked by TryParseCount and, if valid, stored.
 * Finish then sets TraynotifyLastRun, prints the value and redraws. RunTraynotify gives callers
 * the same validation and finish without prompting. Display paths read through ResolveCount
 * without changing settings, while EnsureDefaults, used by ReportCurrent and Finish, writes the
 * fallback into an invalid stored value.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>TRAYNOTIFY: traynotify thong bao trong khay he thong = 1.</summary>
    public sealed class TraynotifyCommand : CadCommandBase
    {
        public override string Name => "TRAYNOTIFY";
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override void Start(CommandContext ctx)
        {
            // Read-only lookup: an invalid stored value is shown as <1> but not yet replaced.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"TRAYNOTIFY (thông báo khay 0-1) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var raw = (text ?? "").Trim();
            // Empty text is not treated as a value; it reports the current setting and completes.
            if (raw.Length == 0) return OnEnter(ctx);
            if (!TryParseCount(raw, out var count))
            {
                ctx.Msg("TRAYNOTIFY: thông báo khay phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.TraynotifyCount = count;
            // The count is already valid here, so Finish's EnsureDefaults changes nothing on this
            // path.
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TRAYNOTIFY: đã hủy.");
            // Prints the cancel message before the base class handles cancellation.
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
            ctx.Settings.TraynotifyLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Since ResolveCount never returns an invalid number, this overload never takes the error
        /// branch.
        /// </summary>
        public static CommandResult RunTraynotify(CommandContext ctx)
            => RunTraynotify(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunTraynotify(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("TRAYNOTIFY: thông báo khay phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.TraynotifyCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.TraynotifyCount))
                settings.TraynotifyCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.TraynotifyCount)
                ? settings.TraynotifyCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var raw = input.Trim();
            // Example: "1" parses and passes, while "2" parses but fails IsValidCount, returning
            // false with count holding 2.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        /// <summary>
        /// Inclusive: 0 and 1 pass, and anything else fails.
        /// </summary>
        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
        {
            // lastRun is printed straight from the settings, without being resolved.
            return $"TRAYNOTIFY hiện tại: count={ResolveCount(settings)}, " +
                   $"lastRun={(settings.TraynotifyLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
            => $"TRAYNOTIFY = {ResolveCount(settings)}.";
    }
}

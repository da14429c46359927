/*
 * Shows or changes TRAYICONS, kept in DraftingSettings.TrayiconsCount and limited to 0 or 1, with
 * 1 as the fallback. A typed value is parsed, checked and stored. Finish then marks
 * TrayiconsLastRun, prints the recorded value and redraws. Code can take the same route through
 * RunTrayicons without a prompt. ResolveCount hides an invalid stored value behind the default for
 * display, and EnsureDefaults, run by ReportCurrent and Finish, replaces it in the settings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>TRAYICONS: trayicons bieu tuong khay he thong = 1.</summary>
    public sealed class TrayiconsCommand : CadCommandBase
    {
        public override string Name => "TRAYICONS";
        /// <summary>
        /// Returned by ResolveCount and written by EnsureDefaults whenever the stored value is not
        /// 0 or 1.
        /// </summary>
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveCount(ctx.Settings);
            Prompt = $"TRAYICONS (biểu tượng khay 0-1) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var raw = (text ?? "").Trim();
            if (raw.Length == 0) return OnEnter(ctx);
            // Example: " 0 " is trimmed and stored as 0, while "-1" parses but fails the range
            // check.
            if (!TryParseCount(raw, out var count))
            {
                ctx.Msg("TRAYICONS: biểu tượng khay phải là số nguyên từ 0 đến 1.");
                // Keeps the command active so another value can be typed.
                return CommandResult.Continue;
            }

            ctx.Settings.TrayiconsCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TRAYICONS: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // An invalid stored value is corrected here, so pressing Enter can change the setting
            // to 1.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.TrayiconsLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Uses the resolved value, which is always in range, so this call stores a valid value and
        /// finishes.
        /// </summary>
        public static CommandResult RunTrayicons(CommandContext ctx)
            => RunTrayicons(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunTrayicons(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("TRAYICONS: biểu tượng khay phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.TrayiconsCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.TrayiconsCount))
                settings.TrayiconsCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.TrayiconsCount)
                ? settings.TrayiconsCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            // Trimming here lets the method work on untrimmed input when called directly, not only
            // through OnText.
            var raw = input.Trim();
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        /// <summary>
        /// Inclusive bounds: only 0 and 1 pass.
        /// </summary>
        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
        {
            // The count shown is resolved, so it may not match the raw stored number.
            return $"TRAYICONS hiện tại: count={ResolveCount(settings)}, " +
                   $"lastRun={(settings.TrayiconsLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
            => $"TRAYICONS = {ResolveCount(settings)}.";
    }
}

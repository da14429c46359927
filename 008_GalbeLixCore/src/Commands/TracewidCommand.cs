/*
 * Shows or changes TRACEWID, a whole number kept in DraftingSettings.TracewidCount that must lie
 * between 0 and 10000, with 1 as the fallback. Entered text is parsed, range-checked and written
 * to the settings. It is then handed to Finish, which marks TracewidLastRun, prints the value and
 * requests a redraw. RunTracewid offers the same store-and-finish path to callers that supply a
 * number directly. Reading never repairs the setting; only EnsureDefaults, called from
 * ReportCurrent and Finish, replaces an invalid stored value with 1.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>TRACEWID: tracewid trace width = 1.</summary>
    public sealed class TracewidCommand : CadCommandBase
    {
        public override string Name => "TRACEWID";
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 10000;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveCount(ctx.Settings);
            Prompt = $"TRACEWID (do rong trace 0-10000) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        /// <summary>
        /// Enter with no text reports the current value and completes, though EnsureDefaults may
        /// still rewrite an invalid stored value to 1.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var raw = (text ?? "").Trim();
            if (raw.Length == 0) return OnEnter(ctx);
            // Example: "250" passes and is stored, "10001" parses but fails the range check, and
            // "abc" fails in both cultures; the last two print the message below.
            if (!TryParseCount(raw, out var count))
            {
                ctx.Msg("TRACEWID: do rong trace phải là số nguyên từ 0 đến 10000.");
                return CommandResult.Continue;
            }

            ctx.Settings.TracewidCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TRACEWID: đã hủy.");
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
            // Matters when Finish is called directly with an invalid stored value, which then
            // becomes 1 before it is echoed.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.TracewidLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunTracewid(CommandContext ctx)
            => RunTracewid(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunTracewid(int count, CommandContext ctx)
        {
            // An invalid argument leaves both the stored count and TracewidLastRun untouched.
            if (!IsValidCount(count))
            {
                ctx.Msg("TRACEWID: do rong trace phải là số nguyên từ 0 đến 10000.");
                return CommandResult.Continue;
            }

            ctx.Settings.TracewidCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.TracewidCount))
                settings.TracewidCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.TracewidCount)
                ? settings.TracewidCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var raw = input.Trim();
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            // Reached only after a successful parse; an int outside 0..10000 still returns false.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
        {
            return $"TRACEWID hiện tại: count={ResolveCount(settings)}, " +
                   $"lastRun={(settings.TracewidLastRun ? "true" : "false")}";
        }

        /// <summary>
        /// Unlike the status line, this message carries a fixed suffix after the value.
        /// </summary>
        public static string FormatRecorded(DraftingSettings settings)
            => $"TRACEWID = {ResolveCount(settings)} (TRACE dùng).";
    }
}

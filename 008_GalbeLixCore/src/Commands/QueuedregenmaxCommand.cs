/*
 * Lets the user view or set the queued regeneration limit kept in
 * DraftingSettings.QueuedregenmaxCount, an integer from 0 to 100000. Start prompts with the
 * resolved value, an empty entry reports the current state, and typed text must pass TryParseCount
 * before it is stored. Finish then repairs the value, marks QueuedregenmaxLastRun, reports and
 * redraws. The RunQueuedregenmax overloads apply a value directly through the same range check and
 * Finish. In settings, only the count and the last-run flag are written.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// QUEUEDREGENMAX — max queued background regens (0–100000). Stores <c>DraftingSettings.QueuedregenmaxCount</c>; no threads.
    /// </summary>
    public sealed class QueuedregenmaxCommand : CadCommandBase
    {
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        /// <summary>
        /// This is an inclusive upper bound: IsValidCount accepts 100000 and rejects 100001.
        /// </summary>
        public const int MaxCount = 100_000;

        public override string Name => "QUEUEDREGENMAX";

        public override void Start(CommandContext ctx)
        {
            // ResolveCount reads without repairing, so an out-of-range stored value such as -3 is
            // shown as <0>. The settings keep -3 until Finish or ReportCurrent runs.
            int current = ResolveCount(ctx.Settings);
            Prompt = $"QUEUEDREGENMAX (regen xep hang toi da 0-100000) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) =>
            ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // TryParseCount both parses and range-checks, so "-5" and "200000" both land here, and
            // the command stays open with Continue.
            if (!TryParseCount(t, out int count))
            {
                ctx.Msg("QUEUEDREGENMAX: regen xep hang toi da phải là số nguyên từ 0 đến 100000.");
                return CommandResult.Continue;
            }

            ctx.Settings.QueuedregenmaxCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("QUEUEDREGENMAX: đã hủy.");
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
            ctx.Settings.QueuedregenmaxLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunQueuedregenmax(CommandContext ctx) =>
            RunQueuedregenmax(ResolveCount(ctx.Settings), ctx);

        /// <summary>
        /// An out-of-range argument is rejected without touching the settings; for 250, the count
        /// is stored and Finish records the run.
        /// </summary>
        public static CommandResult RunQueuedregenmax(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("QUEUEDREGENMAX: regen xep hang toi da phải là số nguyên từ 0 đến 100000.");
                return CommandResult.Continue;
            }

            ctx.Settings.QueuedregenmaxCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.QueuedregenmaxCount))
                settings.QueuedregenmaxCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.QueuedregenmaxCount))
                return DefaultCount;
            return settings.QueuedregenmaxCount;
        }

        public static bool TryParseCount(string? input, out int count)
        {
            // Blank input leaves count at 0. After a failed range check, count holds the parsed
            // number, so only the return value says whether count is usable.
            count = DefaultCount;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string t = input.Trim();
            // Trimmed text such as " 250 " becomes 250; the current-culture parse is tried only
            // when the invariant parse fails.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
                !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) =>
            count >= MinCount && count <= MaxCount;

        /// <summary>
        /// Shows the resolved count, so an invalid stored value prints as 0 without being saved.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings) =>
            $"QUEUEDREGENMAX hiện tại: count={ResolveCount(settings)}, " +
            $"lastRun={(settings.QueuedregenmaxLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"QUEUEDREGENMAX = {ResolveCount(settings)}.";
    }
}

/*
 * Keeps an integer setting limited to 0..1 that defaults to 1. OnText and
 * RunActivityinsightssupport both validate before storing and then call Finish, which repairs an
 * invalid stored value, sets the last-run flag, prints the value and redraws. Enter or blank input
 * only reports the current state.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class ActivityinsightssupportCommand : CadCommandBase
    {
        /// <summary>
        /// An out-of-range stored value, such as -3, is read and repaired as 1.
        /// </summary>
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "ACTIVITYINSIGHTSSUPPORT";

        public override void Start(CommandContext ctx)
        {
            // Resolved but not repaired, so the prompt default is valid even when the stored value
            // is not.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"ACTIVITYINSIGHTSSUPPORT (activityinsightssupport 0-1) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
            // Unparsable or out-of-range text keeps the command open by returning Continue.
            if (!TryParseCount(trimmed, out var parsed))
            {
                ctx.Msg("ACTIVITYINSIGHTSSUPPORT: activityinsightssupport phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.ActivityinsightssupportCount = parsed;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("ACTIVITYINSIGHTSSUPPORT: đã hủy.");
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
            // Repair happens after the new value is stored, so it only changes a value that was
            // invalid before the call.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.ActivityinsightssupportLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunActivityinsightssupport(CommandContext ctx)
        {
            // Re-stores the resolved value, which repairs an invalid setting and marks the command
            // as run.
            return RunActivityinsightssupport(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunActivityinsightssupport(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("ACTIVITYINSIGHTSSUPPORT: activityinsightssupport phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.ActivityinsightssupportCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Writes the default back into the settings, whereas ResolveCount leaves them
            // unchanged.
            if (!IsValidCount(settings.ActivityinsightssupportCount))
                settings.ActivityinsightssupportCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.ActivityinsightssupportCount)
                ? settings.ActivityinsightssupportCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            // Starts at 0 rather than the default of 1; the value only matters when the method
            // returns true.
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            var trimmed = input.Trim();
            // "0" and "1" pass; "+1" also parses to 1; "7" parses but then fails IsValidCount.
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
                !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            // Inclusive bounds, so exactly two values are accepted.
            return count is >= MinCount and <= MaxCount;
        }

        /// <summary>
        /// Reports the resolved count, so an invalid stored value prints as 1 until it is repaired.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"ACTIVITYINSIGHTSSUPPORT hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.ActivityinsightssupportLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"ACTIVITYINSIGHTSSUPPORT = {ResolveCount(settings)}.";
    }
}

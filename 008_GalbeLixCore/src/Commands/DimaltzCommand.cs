/*
 * Reads, checks and stores the zero-suppression count for alternate units in the drafting
 * settings. Typed text is trimmed and parsed as an integer, using the invariant culture first and
 * then the current culture, and is accepted only from 0 to 15. A valid value is written to the
 * settings, and Finish marks the command as run, reports the value and redraws. ResolveCount
 * treats a stored value outside the range as the default 0, and EnsureDefaults overwrites it with
 * 0. Enter or empty text only reports the current state and completes without changing the count.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Lệnh DIMALTZ: đặt cờ ẩn số 0 cho đơn vị thay thế (số nguyên 0-15); Enter giữ giá trị hiện tại.
    /// </summary>
    public sealed class DimaltzCommand : CadCommandBase
    {
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 15;

        public override string Name => "DIMALTZ";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"DIMALTZ (ẩn số 0 đơn vị thay thế 0-15) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = (text ?? "").Trim();
            // Empty text behaves like Enter: it reports the current value and ends without
            // changing the count.
            if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

            if (!TryParseCount(trimmed, out var count))
            {
                ctx.Msg("DIMALTZ: ẩn số 0 đơn vị thay thế phải là số nguyên từ 0 đến 15.");
                // Returning Continue keeps the command open so the user can type again after input
                // such as "16" or "abc".
                return CommandResult.Continue;
            }

            ctx.Settings.DimaltzCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("DIMALTZ: đã hủy.");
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
            // Resets an out-of-range stored count to 0 before the run flag is set and the value is
            // reported.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.DimaltzLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunDimaltz(CommandContext ctx) =>
            RunDimaltz(ResolveCount(ctx.Settings), ctx);

        /// <summary>
        /// An invalid count leaves the settings untouched and returns Continue rather than
        /// Completed.
        /// </summary>
        public static CommandResult RunDimaltz(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("DIMALTZ: ẩn số 0 đơn vị thay thế phải là số nguyên từ 0 đến 15.");
                return CommandResult.Continue;
            }

            ctx.Settings.DimaltzCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.DimaltzCount))
                settings.DimaltzCount = DefaultCount;
        }

        /// <summary>
        /// Only reads, never writes: a stored 20 gives 0 here but stays 20 in the settings until
        /// EnsureDefaults runs.
        /// </summary>
        public static int ResolveCount(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.DimaltzCount))
                return DefaultCount;

            return settings.DimaltzCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            string trimmed = input.Trim();
            // The current culture is tried only when the invariant parse fails. The parsed value
            // must still pass the range check, so "-1" is rejected.
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
                !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        /// <summary>
        /// Only 0, 1, 2, 3, 4, 8 and 15 get a description; other valid values such as 5 fall
        /// through to the bare number.
        /// </summary>
        public static string FormatCount(int count) => count switch
        {
            0 => "0 (show all zeros)",
            1 => "1 (suppress leading decimal zeros)",
            2 => "2 (suppress trailing decimal zeros)",
            3 => "3 (leading + trailing decimal zeros)",
            4 => "4 (suppress leading ft-in zeros)",
            8 => "8 (suppress trailing ft-in zeros)",
            15 => "15 (all flags)",
            _ => count.ToString(CultureInfo.InvariantCulture)
        };

        public static string CountToLabel(int count) => count switch
        {
            0 => "show all",
            1 => "leading decimal",
            2 => "trailing decimal",
            3 => "leading+trailing decimal",
            4 => "leading ft-in",
            8 => "trailing ft-in",
            15 => "all flags",
            _ => count.ToString(CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// ResolveCount is called for both the number and the label, so an invalid stored value
        /// shows as 0 in both without changing the settings.
        /// </summary>
        public static string FormatStatus(Drafting.DraftingSettings settings) =>
            $"DIMALTZ hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), " +
            $"lastRun={(settings.DimaltzLastRun ? "true" : "false")}";

        public static string FormatRecorded(Drafting.DraftingSettings settings) =>
            $"DIMALTZ = {ResolveCount(settings)}.";
    }
}

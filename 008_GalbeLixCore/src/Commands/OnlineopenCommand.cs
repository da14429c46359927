/*
 * Keeps the online open setting as an integer limited to 0 or 1, with 1 as the fallback, plus a
 * flag set whenever a value is recorded. OnText parses through TryParseCount and stores the value
 * before calling Finish, while blank input or Enter goes to ReportCurrent. ResolveCount reads the
 * value with a fallback to 1, and EnsureDefaults writes that fallback into the settings. A stored
 * 5 therefore reads as 1 and is replaced with 1 on the next report or finish.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Mô phỏng <c>ONLINEOPEN</c> (số nguyên 0-1, mặc định 1).
    /// Lưu giá trị vào <c>DraftingSettings.OnlineopenCount</c> và đánh dấu <c>OnlineopenLastRun</c>.
    /// </summary>
    public sealed class OnlineopenCommand : CadCommandBase
    {
        /// <summary>
        /// Used by both ResolveCount and EnsureDefaults. Together with MinCount and MaxCount it
        /// leaves a range of just 0 and 1.
        /// </summary>
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "ONLINEOPEN";

        public override void Start(CommandContext ctx)
        {
            int count = ResolveCount(ctx.Settings);
            Prompt = $"ONLINEOPEN (mở trực tuyến 0-1) <{count}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null text counts as empty and leads to a plain report.
            var input = (text ?? "").Trim();
            if (string.IsNullOrEmpty(input))
                return OnEnter(ctx);

            // ON and OFF are not accepted here. An entry such as "on" fails both cultures and gets
            // the range message.
            if (!TryParseCount(input, out var c))
            {
                ctx.Msg("ONLINEOPEN: mở trực tuyến phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.OnlineopenCount = c;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("ONLINEOPEN: đã hủy.");
            base.OnCancel(ctx);
        }

        // ---- shared logic ----

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.OnlineopenLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-records the current value, falling back to 1, and sets the last-run flag.
        /// </summary>
        public static CommandResult RunOnlineopen(CommandContext ctx)
            => RunOnlineopen(ResolveCount(ctx.Settings), ctx);

        /// <summary>
        /// A count outside 0 and 1 returns Continue, and the setting and flag stay unchanged.
        /// </summary>
        public static CommandResult RunOnlineopen(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("ONLINEOPEN: mở trực tuyến phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }
            ctx.Settings.OnlineopenCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.OnlineopenCount))
                settings.OnlineopenCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.OnlineopenCount))
                return DefaultCount;
            return settings.OnlineopenCount;
        }

        /// <summary>
        /// Tries the invariant culture, then the current one. "1" gives true, "2" parses but gives
        /// false, and on false the out value may still hold the parsed number.
        /// </summary>
        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var s = input.Trim();
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

        /// <summary>
        /// Shows the value from ResolveCount, so a stored 5 appears as count=1 while the settings
        /// still hold 5.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"ONLINEOPEN hiện tại: count={ResolveCount(settings)}, lastRun={(settings.OnlineopenLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"ONLINEOPEN = {ResolveCount(settings)}.";
    }
}

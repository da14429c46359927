/*
 * Stores an undo-step count in DraftingSettings and reports it; the undo stack itself is not
 * touched here. Counts from 0 to 127 inclusive are valid, and 21 is the fallback. Typed text goes
 * through TryParseCount. A valid count is written to UndoctlCount, and Finish sets the last-run
 * flag, sends a message and redraws. Invalid text leaves the setting unchanged and returns
 * Continue. ResolveCount reads without writing, while EnsureDefaults overwrites an out-of-range
 * stored count with DefaultCount.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// UNDOCTL — ghi nhận số bước undo 0–127 (không đổi undo stack GalbeLix thật).
    /// - Enter: hiện giá trị hiện tại
    /// - <c>n</c>: đặt số undo 0–127
    /// </summary>
    public sealed class UndoctlCommand : CadCommandBase
    {
        public override string Name => "UNDOCTL";

        /// <summary>AutoCAD mặc định: 21 bước undo.</summary>
        public const int DefaultCount = 21;
        public const int MinCount = 0;
        public const int MaxCount = 127;

        public override void Start(CommandContext ctx)
        {
            // An out-of-range stored count appears here as 21, not as stored.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"UNDOCTL (điều khiển undo 0-127) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var input = (text ?? "").Trim();
            if (string.IsNullOrEmpty(input))
                return OnEnter(ctx);

            if (!TryParseCount(input, out var count))
            {
                ctx.Msg("UNDOCTL: điều khiển undo phải là số nguyên từ 0 đến 127.");
                return CommandResult.Continue;
            }

            ctx.Settings.UndoctlCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("UNDOCTL: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Chỉ đọc giá trị hiện tại (Enter tại giá trị mặc định).</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>Đánh dấu lastRun và báo đã ghi nhận giá trị.</summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.UndoctlLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunUndoctl(CommandContext ctx)
            => RunUndoctl(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunUndoctl(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("UNDOCTL: điều khiển undo phải là số nguyên từ 0 đến 127.");
                return CommandResult.Continue;
            }

            ctx.Settings.UndoctlCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Only out-of-range values are replaced; a valid count is left as it is.
            if (!IsValidCount(settings.UndoctlCount))
                settings.UndoctlCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
            => IsValidCount(settings.UndoctlCount) ? settings.UndoctlCount : DefaultCount;

        public static bool TryParseCount(string? input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var raw = input.Trim();
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so +5 gives
            // 5. -1 parses but fails the range check below. Decimals such as 3.0 and values beyond
            // the int range fail both attempts. The invariant culture is tried before the current
            // one.
            if (!int.TryParse(raw,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out count)
                && !int.TryParse(raw,
                    NumberStyles.Integer,
                    CultureInfo.CurrentCulture,
                    out count))
            {
                return false;
            }

            // A well-formed integer outside 0..127, such as 128, returns false while count still
            // holds 128.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
            => $"UNDOCTL hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.UndoctlLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"UNDOCTL = {ResolveCount(settings)}.";
    }
}

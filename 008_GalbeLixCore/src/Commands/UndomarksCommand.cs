/*
 * Records an undo-mark count from 0 to 32767 in DraftingSettings, defaulting to 0, and reports it;
 * no undo step is marked or changed. Enter or a blank line only reports. A number goes through
 * TryParseCount and is stored in UndomarksCount, then Finish sets UndomarksLastRun, sends a
 * message and redraws. Invalid input keeps the old value and returns Continue. ResolveCount never
 * writes, while ReportCurrent and Finish call EnsureDefaults, so an out-of-range stored count is
 * turned into 0.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// UNDOMARKS — ghi nhận số dấu undo 0-32767.
    /// Metadata-only: không đổi undo stack GalbeLix hay đánh dấu bước.
    /// </summary>
    public sealed class UndomarksCommand : CadCommandBase
    {
        public override string Name => "UNDOMARKS";

        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 32767;

        public override void Start(CommandContext ctx)
        {
            // An out-of-range stored value is shown as 0 in the prompt.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"UNDOMARKS (số dấu undo 0-32767) <{current}>:";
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
                ctx.Msg("UNDOMARKS: số dấu undo phải là số nguyên từ 0 đến 32767.");
                return CommandResult.Continue;
            }

            ctx.Settings.UndomarksCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("UNDOMARKS: đã hủy.");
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
            ctx.Settings.UndomarksLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunUndomarks(CommandContext ctx)
            => RunUndomarks(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunUndomarks(int count, CommandContext ctx)
        {
            // This is the same range check as the text path, for callers that pass an int
            // directly.
            if (!IsValidCount(count))
            {
                ctx.Msg("UNDOMARKS: số dấu undo phải là số nguyên từ 0 đến 32767.");
                return CommandResult.Continue;
            }

            ctx.Settings.UndomarksCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Values already inside 0..32767 are kept untouched.
            if (!IsValidCount(settings.UndomarksCount))
                settings.UndomarksCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
            => IsValidCount(settings.UndomarksCount) ? settings.UndomarksCount : DefaultCount;

        public static bool TryParseCount(string? input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var raw = input.Trim();
            // The invariant culture is tried first, then the current one. Whitespace and a leading
            // sign are allowed; fractions and numbers beyond the int range are not.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            // A parsed value outside the range, such as 32768 or -1, gives false.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
            => $"UNDOMARKS hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.UndomarksLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"UNDOMARKS = {ResolveCount(settings)}.";
    }
}

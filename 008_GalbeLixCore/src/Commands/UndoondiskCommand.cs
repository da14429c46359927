/*
 * Records an on-disk undo switch, 0 or 1 with 0 as default, in DraftingSettings and reports it;
 * how undo is saved is not changed here. A blank line or Enter reports the resolved value. Valid
 * text is parsed by TryParseCount, stored in UndoondiskCount, and Finish marks UndoondiskLastRun,
 * sends a message and redraws. Anything else leaves the setting alone and returns Continue.
 * ResolveCount substitutes 0 for a bad stored value without writing it, whereas EnsureDefaults
 * writes the 0 back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// UNDOONDISK — ghi nhận undo trên đĩa 0-1.
    /// Metadata-only: không đổi cách lưu undo của GalbeLix.
    /// </summary>
    public sealed class UndoondiskCommand : CadCommandBase
    {
        public override string Name => "UNDOONDISK";

        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override void Start(CommandContext ctx)
        {
            // A bad stored value such as 3 is shown as 0.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"UNDOONDISK (undo tren dia 0-1) <{current}>:";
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
                ctx.Msg("UNDOONDISK: undo tren dia phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.UndoondiskCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("UNDOONDISK: đã hủy.");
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
            ctx.Settings.UndoondiskLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunUndoondisk(CommandContext ctx)
            => RunUndoondisk(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunUndoondisk(int count, CommandContext ctx)
        {
            // This check matches TryParseCount's range rule, so direct int callers cannot store 2
            // or -1.
            if (!IsValidCount(count))
            {
                ctx.Msg("UNDOONDISK: undo tren dia phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.UndoondiskCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Only 0 and 1 survive; any other stored number becomes 0.
            if (!IsValidCount(settings.UndoondiskCount))
                settings.UndoondiskCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
            => IsValidCount(settings.UndoondiskCount) ? settings.UndoondiskCount : DefaultCount;

        public static bool TryParseCount(string? input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var raw = input.Trim();
            // Invariant culture first, then current culture. A sign and surrounding whitespace are
            // accepted, so +1 parses; 1.0 or text does not.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            // 2 parses as an integer but is rejected here.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
            => $"UNDOONDISK hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.UndoondiskLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"UNDOONDISK = {ResolveCount(settings)}.";
    }
}

/*
 * Reads or sets the integer setting GlobalopacityCount, limited to 0 through 100 with a default of
 * 100. OnText parses trimmed input through TryParseCount, which accepts only whole numbers in that
 * range. A valid count is stored, and Finish persists any needed fallback, sets
 * GlobalopacityLastRun, prints the count and redraws. The static RunGlobalopacity overloads give
 * programmatic callers the same checks and finishing steps. ResolveCount only substitutes the
 * default for display; EnsureDefaults writes it back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class GlobalopacityCommand : CadCommandBase
    {
        /// <summary>
        /// The default is the top of the range: a stored -5 or 150 reads as 100.
        /// </summary>
        public const int DefaultCount = 100;
        public const int MinCount = 0;
        public const int MaxCount = 100;

        public override string Name => "GLOBALOPACITY";

        public override void Start(CommandContext ctx)
        {
            var count = ResolveCount(ctx.Settings);

            Prompt = $"GLOBALOPACITY (global opacity 0-100) <{count}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            // Enter or whitespace alone reports the current value without changing it.
            if (trimmed.Length == 0) return OnEnter(ctx);

            // "50.5", "-1" and "101" all fail here. The command stays active so the user can type
            // again.
            if (!TryParseCount(trimmed, out var count))
            {
                ctx.Msg("GLOBALOPACITY: global opacity phải là số nguyên từ 0 đến 100.");
                return CommandResult.Continue;
            }

            ctx.Settings.GlobalopacityCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("GLOBALOPACITY: đã hủy.");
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
            // Repairs an out-of-range stored value before the message is built, so the printed
            // count is the saved one.
            EnsureDefaults(ctx.Settings);

            ctx.Settings.GlobalopacityLastRun = true;

            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunGlobalopacity(CommandContext ctx)
        {
            // Re-applies the resolved count, for example 100 when 150 is stored, which rewrites
            // the setting and marks lastRun.
            return RunGlobalopacity(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunGlobalopacity(int count, CommandContext ctx)
        {
            // The same 0-100 rule applies to direct calls. Invalid counts return Continue and
            // leave the settings untouched.
            if (!IsValidCount(count))
            {
                ctx.Msg("GLOBALOPACITY: global opacity phải là số nguyên từ 0 đến 100.");
                return CommandResult.Continue;
            }

            ctx.Settings.GlobalopacityCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.GlobalopacityCount))
            {
                settings.GlobalopacityCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.GlobalopacityCount)
                ? settings.GlobalopacityCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            // NumberStyles.Integer rejects fractions and thousands separators, so "1,000" and
            // "75.0" fail under both cultures. The current culture is only tried after the
            // invariant parse fails.
            if (!int.TryParse(
                    t,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out count)
                && !int.TryParse(
                    t,
                    NumberStyles.Integer,
                    CultureInfo.CurrentCulture,
                    out count))
            {
                return false;
            }

            // Boundaries are inclusive: "0" and "100" pass, while "101" parses but is rejected
            // here.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            // The status line always shows a count inside 0-100, because it comes from
            // ResolveCount.
            return $"GLOBALOPACITY hiện tại: count={count}, lastRun={(settings.GlobalopacityLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            return $"GLOBALOPACITY = {count}.";
        }
    }
}

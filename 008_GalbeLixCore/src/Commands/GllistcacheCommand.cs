/*
 * Reads or sets the integer setting GllistcacheCount, which must be 0 or 1 and falls back to 1.
 * Typed input is trimmed and parsed by TryParseCount, which also enforces the range. The value is
 * then stored, and Finish writes the fallback over any invalid value, sets GllistcacheLastRun,
 * prints the result and redraws. The static RunGllistcache overloads give other code the same
 * validation and Finish path. ResolveCount reads without changing the settings, and EnsureDefaults
 * is what persists the fallback.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class GllistcacheCommand : CadCommandBase
    {
        /// <summary>
        /// Here the fallback is the maximum, not the minimum: a stored -2 or 9 resolves to 1.
        /// </summary>
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "GLLISTCACHE";

        public override void Start(CommandContext ctx)
        {
            var count = ResolveCount(ctx.Settings);

            // The prompt shows the resolved value, so an invalid stored count appears as 1 before
            // anything is repaired.
            Prompt = $"GLLISTCACHE (cache GL list 0-1) <{count}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            // Empty input completes after reporting, leaving the count unchanged.
            if (trimmed.Length == 0) return OnEnter(ctx);

            // Out-of-range and non-numeric input share one message; Continue keeps the prompt
            // open.
            if (!TryParseCount(trimmed, out var count))
            {
                ctx.Msg("GLLISTCACHE: cache GL list phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.GllistcacheCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("GLLISTCACHE: đã hủy.");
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
            // Normalizes before printing, so FormatRecorded and the stored value match.
            EnsureDefaults(ctx.Settings);

            ctx.Settings.GllistcacheLastRun = true;

            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunGllistcache(CommandContext ctx)
        {
            // Calling this overload stores the resolved value again, so 9 is replaced by 1,
            // lastRun is set and a redraw is requested.
            return RunGllistcache(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunGllistcache(int count, CommandContext ctx)
        {
            // Invalid direct input leaves the settings unchanged and prints the same message as
            // typed input.
            if (!IsValidCount(count))
            {
                ctx.Msg("GLLISTCACHE: cache GL list phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.GllistcacheCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.GllistcacheCount))
            {
                settings.GllistcacheCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.GllistcacheCount)
                ? settings.GllistcacheCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            // Invariant culture is tried before the current culture. A sign and surrounding
            // whitespace are accepted, so " 0 " and "+1" parse, while "1.5" and numbers beyond the
            // Int32 range fail.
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

            // A parsed 2 returns false here even though count holds 2.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            // Displays the resolved count and the lastRun flag, which stays false until Finish has
            // run once.
            return $"GLLISTCACHE hiện tại: count={count}, lastRun={(settings.GllistcacheLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            return $"GLLISTCACHE = {count}.";
        }
    }
}

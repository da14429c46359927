/*
 * Reads or sets the integer setting GfnameCount, limited to 1 through 9 with a default of 1. Text
 * typed at the prompt is parsed by TryParseCount, which accepts only an integer in that range. The
 * count is then stored, and Finish marks GfnameLastRun, prints the count and redraws. The static
 * RunGfname overloads share that Finish path. Display code reads through ResolveCount, which maps
 * an invalid stored count to 1 without saving; ReportCurrent and Finish persist that fallback
 * through EnsureDefaults.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class GfnameCommand : CadCommandBase
    {
        /// <summary>
        /// Zero is outside this range, so an uninitialized stored 0 resolves to 1 when shown and
        /// becomes 1 once EnsureDefaults runs.
        /// </summary>
        public const int DefaultCount = 1;
        public const int MinCount = 1;
        public const int MaxCount = 9;

        public override string Name => "GFNAME";

        public override void Start(CommandContext ctx)
        {
            var count = ResolveCount(ctx.Settings);

            Prompt = $"GFNAME (chỉ số tên gradient 1-9) <{count}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            // Blank input reports the current index and ends the command without storing anything.
            if (trimmed.Length == 0) return OnEnter(ctx);

            // Both "abc" and "10" fail here. The error message is printed and Continue leaves the
            // prompt open for another try.
            if (!TryParseCount(trimmed, out var count))
            {
                ctx.Msg("GFNAME: chỉ số tên gradient phải là số nguyên từ 1 đến 9.");
                return CommandResult.Continue;
            }

            ctx.Settings.GfnameCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("GFNAME: đã hủy.");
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
            // When the stored count is valid this is a no-op. It matters for the RunGfname path
            // only if settings change between the check and Finish.
            EnsureDefaults(ctx.Settings);

            ctx.Settings.GfnameLastRun = true;

            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunGfname(CommandContext ctx)
        {
            // The parameterless overload re-applies the resolved value, for example 1 when the
            // stored count is 0, which writes the fallback and sets lastRun.
            return RunGfname(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunGfname(int count, CommandContext ctx)
        {
            // Direct callers get the same range check as typed input. An invalid count leaves the
            // settings untouched and returns Continue, not Cancelled.
            if (!IsValidCount(count))
            {
                ctx.Msg("GFNAME: chỉ số tên gradient phải là số nguyên từ 1 đến 9.");
                return CommandResult.Continue;
            }

            ctx.Settings.GfnameCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.GfnameCount))
            {
                settings.GfnameCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.GfnameCount)
                ? settings.GfnameCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            // The current culture is used only when the invariant parse fails; for plain digits
            // both give the same result. "3.5" is rejected because NumberStyles.Integer allows no
            // decimal point.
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

            // Parsing "12" succeeds as an integer but this range check returns false.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            // Shows the resolved count rather than the raw stored one, so an invalid stored value
            // appears as 1 here.
            return $"GFNAME hiện tại: count={count}, lastRun={(settings.GfnameLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            return $"GFNAME = {count}.";
        }
    }
}

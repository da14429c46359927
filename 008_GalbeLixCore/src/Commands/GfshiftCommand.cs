/*
 * Reads or sets the integer setting GfshiftCount, limited to 0 or 1 with 0 as the default. OnText
 * trims the input and parses it with TryParseCount, which rejects non-integers and out-of-range
 * numbers. A valid count is stored, and Finish repairs any invalid value, sets GfshiftLastRun,
 * prints the count and requests a redraw. The static RunGfshift overloads let other code apply a
 * count through the same checks and Finish. ResolveCount only reads, falling back to the default,
 * while EnsureDefaults writes the fallback into the settings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class GfshiftCommand : CadCommandBase
    {
        /// <summary>
        /// The default equals the minimum: a stored 3 is shown as 0 and becomes 0 once
        /// EnsureDefaults runs.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "GFSHIFT";

        public override void Start(CommandContext ctx)
        {
            var count = ResolveCount(ctx.Settings);

            Prompt = $"GFSHIFT (dịch gradient 0-1) <{count}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            // Pressing Enter with no text reports the state instead of treating the empty text as
            // zero.
            if (trimmed.Length == 0) return OnEnter(ctx);

            // "-1", "2" and "x" all fail. The command prints the range message and keeps waiting
            // with Continue.
            if (!TryParseCount(trimmed, out var count))
            {
                ctx.Msg("GFSHIFT: dịch gradient phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.GfshiftCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("GFSHIFT: đã hủy.");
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
            // Run first so the count printed by FormatRecorded is the one saved in the settings.
            EnsureDefaults(ctx.Settings);

            // Only set to true by this class; a later Finish leaves it true.
            ctx.Settings.GfshiftLastRun = true;

            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunGfshift(CommandContext ctx)
        {
            // With no argument the resolved current value is re-applied, so this only normalizes
            // the setting, marks lastRun and redraws.
            return RunGfshift(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunGfshift(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("GFSHIFT: dịch gradient phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.GfshiftCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.GfshiftCount))
            {
                settings.GfshiftCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.GfshiftCount)
                ? settings.GfshiftCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            // Tried first with the invariant culture, then with the current culture. Leading and
            // trailing spaces and a sign are allowed, but decimals are not, so "0.0" fails.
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

            // Range check after a successful parse; "5" parses to 5 and then returns false.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            // lastRun is printed as lowercase true or false regardless of culture.
            return $"GFSHIFT hiện tại: count={count}, lastRun={(settings.GfshiftLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            return $"GFSHIFT = {count}.";
        }
    }
}

/*
 * Shows or sets the maximum hatch line count in DraftingSettings.HpmaxlinesCount, which must be at
 * least 1 and defaults to 1000000. Typed input is parsed by TryParseCount and handed to
 * SetHpmaxlines, which validates, stores and calls Finish. RunHpmaxlines(int, ...) repeats the
 * same steps as SetHpmaxlines, and the one-argument overload feeds it the resolved value.
 */
using GalbeLix.Core;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    /// <summary>HPMAXLINES — max hatch lines (default 1000000, minimum 1).</summary>
    public sealed class HpmaxlinesCommand : CadCommandBase
    {
        public const int DefaultCount = 1000000;
        /// <summary>
        /// There is no MaxCount here. IsValidCount checks only this lower bound, so any positive
        /// int up to 2147483647 is accepted.
        /// </summary>
        public const int MinCount = 1;

        public override string Name => "HPMAXLINES";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"HPMAXLINES (số dòng hatch tối đa ≥ 1) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string? text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
            {
                return OnEnter(ctx);
            }

            if (!TryParseCount(t, out var count))
            {
                ctx.Msg("HPMAXLINES: số dòng hatch tối đa phải là số nguyên ≥ 1.");
                return CommandResult.Continue;
            }

            // SetHpmaxlines checks validity again, and for input that passed TryParseCount that
            // check always succeeds.
            return SetHpmaxlines(count, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPMAXLINES: đã hủy.");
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
            // The flag is set even when the stored count did not change, for example when
            // RunHpmaxlines(ctx) writes back the resolved value.
            ctx.Settings.HpmaxlinesLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetHpmaxlines(int count, CommandContext ctx)
        {
            // For example, 0 or -5 fail here, print the message and return Continue, while 1
            // passes and is stored.
            if (!IsValidCount(count))
            {
                ctx.Msg("HPMAXLINES: số dòng hatch tối đa phải là số nguyên ≥ 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpmaxlinesCount = count;
            return Finish(ctx);
        }

        public static CommandResult RunHpmaxlines(CommandContext ctx)
        {
            // A stored 0 resolves to 1000000, so this overload stores 1000000 and records it.
            return RunHpmaxlines(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunHpmaxlines(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("HPMAXLINES: số dòng hatch tối đa phải là số nguyên ≥ 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpmaxlinesCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpmaxlinesCount))
            {
                settings.HpmaxlinesCount = DefaultCount;
            }
        }

        /// <summary>
        /// Because this only reads, FormatStatus can be called on unrepaired settings and still
        /// shows a value of at least 1.
        /// </summary>
        public static int ResolveCount(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpmaxlinesCount))
            {
                return DefaultCount;
            }

            return settings.HpmaxlinesCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string t = input.Trim();
            // A failed invariant parse leaves count at 0, and the current-culture attempt then
            // overwrites it. If both fail, false is returned with count at 0.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            // An int cannot exceed int.MaxValue, so this single comparison covers the whole
            // accepted range.
            return count >= MinCount;
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            int count = ResolveCount(settings);
            return $"HPMAXLINES hiện tại: count={count}, lastRun={(settings.HpmaxlinesLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return $"HPMAXLINES = {ResolveCount(settings)}.";
        }
    }
}

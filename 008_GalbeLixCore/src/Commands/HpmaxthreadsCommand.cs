/*
 * Shows or sets the hatch thread limit in DraftingSettings.HpmaxthreadsCount, range 0–128. The
 * prompt describes 0 as auto, and 0 is also the default. Start, OnText and the Run overloads end
 * either in ReportCurrent, which repairs and prints, or in Finish, which repairs, flags
 * HpmaxthreadsLastRun, prints and redraws. Invalid entries print a range message built from
 * MinCount and MaxCount and return Continue.
 */
using GalbeLix.Core;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    /// <summary>HPMAXTHREADS — hatch thread limit (0–128, default 0 auto).</summary>
    public sealed class HpmaxthreadsCommand : CadCommandBase
    {
        /// <summary>
        /// DefaultCount equals MinCount, so any out-of-range stored value, such as 200 or -1,
        /// resolves to 0.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 128;

        public override string Name => "HPMAXTHREADS";

        public override void Start(CommandContext ctx)
        {
            // The prompt uses the resolved value, not the raw one: a stored 500 shows as <0> while
            // the settings still hold 500.
            int current = ResolveCount(ctx.Settings);
            Prompt = $"HPMAXTHREADS (giới hạn số luồng hatch 0–{MaxCount}, 0=auto) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string? text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
            {
                // Empty input goes through OnEnter to ReportCurrent, which may write DefaultCount
                // back but does not set the LastRun flag.
                return OnEnter(ctx);
            }

            if (!TryParseCount(t, out var count))
            {
                ctx.Msg($"HPMAXTHREADS: giới hạn số luồng hatch phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            // The value is stored directly because TryParseCount has already applied IsValidCount.
            ctx.Settings.HpmaxthreadsCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPMAXTHREADS: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Unlike Start, reporting here persists the repair, so after Enter a stored 500
            // becomes 0.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.HpmaxthreadsLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunHpmaxthreads(CommandContext ctx)
        {
            // This always passes validation, since ResolveCount yields a value in 0–128.
            return RunHpmaxthreads(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunHpmaxthreads(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg($"HPMAXTHREADS: giới hạn số luồng hatch phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpmaxthreadsCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpmaxthreadsCount))
            {
                settings.HpmaxthreadsCount = DefaultCount;
            }
        }

        public static int ResolveCount(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpmaxthreadsCount))
            {
                return DefaultCount;
            }

            return settings.HpmaxthreadsCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string t = input.Trim();
            // Invariant parsing is attempted first, so plain digits read the same under any
            // current culture. The current culture is tried only when the invariant parse fails.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            // Both bounds are inclusive: 0 and 128 pass, and 129 fails.
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            int count = ResolveCount(settings);
            // lastRun reflects the stored flag, which only Finish sets to true in this class.
            return $"HPMAXTHREADS hiện tại: count={count}, lastRun={(settings.HpmaxthreadsLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return $"HPMAXTHREADS = {ResolveCount(settings)}.";
        }
    }
}

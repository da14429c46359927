/*
 * Keeps the CONSTRAINTRELAX on/off value as 0 or 1 (default 0) in DraftingSettings. Interactive
 * input flows from Start to OnText or OnEnter, and callers without a prompt use
 * RunConstraintrelax. Every successful change passes through Finish, which sets
 * ConstraintrelaxLastRun, prints the recorded value and requests a redraw. Reads go through
 * ResolveCount, so an out-of-range stored value is treated as 0; EnsureDefaults is what writes
 * that correction back. Input accepts ON, OFF or an integer in range.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>CONSTRAINTRELAX</c> — constraint relax. Integer in [0,1]: 0 = Tắt/off, 1 = Bật/on. Default <c>0</c>; persists <see cref="DraftingSettings.ConstraintrelaxCount"/>, <see cref="DraftingSettings.ConstraintrelaxLastRun"/>.
    /// </summary>
    public sealed class ConstraintrelaxCommand : CadCommandBase
    {
        public const int DefaultCount = 0;

        public const int MinCount = 0;

        public const int MaxCount = 1;

        public override string Name => "CONSTRAINTRELAX";

        public override void Start(CommandContext ctx)
        {
            // The default shown in angle brackets is the resolved value, for example <0> when the
            // stored count is 9. Nothing is written here.
            var c = ResolveCount(ctx.Settings);
            Prompt = $"CONSTRAINTRELAX (nới lỏng ràng buộc 0=tắt 1=bật, ON/OFF) <{c}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // A rejection returns Continue, not Completed, and leaves both the count and LastRun
            // untouched.
            if (!TryParseCount(t, out var c))
            {
                ctx.Msg("CONSTRAINTRELAX: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintrelaxCount = c;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CONSTRAINTRELAX: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Handles bare <c>CONSTRAINTRELAX</c> Enter; reports current setting without changing it.</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>Marks run and redraws (viewport has no extra state yet).</summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            // Set only after a value has been validated and stored. ReportCurrent never sets it,
            // so LastRun separates an actual run from a status query.
            ctx.Settings.ConstraintrelaxLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Non-interactive path for Ribbon / SDPhase1(A) without stdin.</summary>
        public static CommandResult RunConstraintrelax(CommandContext ctx)
            => RunConstraintrelax(ResolveCount(ctx.Settings), ctx);

        /// <summary>Non-interactive path: sets <see cref="DraftingSettings.ConstraintrelaxCount"/> to 0 or 1, then <see cref="Finish"/>.</summary>
        public static CommandResult RunConstraintrelax(int count, CommandContext ctx)
        {
            // Fails for explicit values such as 2 or -1. The parameterless overload can never fail
            // here, because ResolveCount only yields 0 or 1.
            if (!IsValidCount(count))
            {
                ctx.Msg("CONSTRAINTRELAX: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintrelaxCount = count;
            return Finish(ctx);
        }

        /// <summary>Back-compat when older settings omit the count (treat as schema default).</summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Writes the default back, unlike ResolveCount, which only substitutes it in the value
            // it returns.
            if (!IsValidCount(settings.ConstraintrelaxCount))
                settings.ConstraintrelaxCount = DefaultCount;
        }

        /// <summary>Current count after defaults.</summary>
        public static int ResolveCount(DraftingSettings settings)
            => !IsValidCount(settings.ConstraintrelaxCount) ? DefaultCount : settings.ConstraintrelaxCount;

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;
            var t = input.Trim();
            // The exact strings "1" and "0" are matched before any numeric parsing. ON and OFF
            // ignore letter case, so "on" gives 1 and "Off" gives 0.
            if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1")
            {
                count = 1;
                return true;
            }
            if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0")
            {
                count = 0;
                return true;
            }
            // Only other text reaches this step. "+1" parses to 1 and passes, while "2" parses but
            // fails the range check and returns false with count still 2.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;
            return IsValidCount(count);
        }

        /// <summary>
        /// Both bounds are inclusive: 0 and 1 pass, and every other value fails.
        /// </summary>
        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
            => $"CONSTRAINTRELAX hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintrelaxLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"CONSTRAINTRELAX = {ResolveCount(settings)}.";
    }
}

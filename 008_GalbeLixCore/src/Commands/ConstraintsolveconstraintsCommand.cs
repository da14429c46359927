/*
 * Stores CONSTRAINTSOLVECONSTRAINTS as an integer 0 or 1 (default 1) in DraftingSettings. The
 * interactive handlers and the static RunConstraintsolveconstraints overloads share the same
 * steps. They validate with TryParseCount or IsValidCount, write directly to the setting, then
 * call Finish to normalize, set ConstraintsolveconstraintsLastRun, print and redraw. ResolveCount
 * is used for every displayed value, so an invalid stored count shows as 1 until EnsureDefaults
 * writes it back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>CONSTRAINTSOLVECONSTRAINTS</c> — Solve Constraints flag. Integer in [0,1]; default <c>1</c>; persists <see cref="DraftingSettings.ConstraintsolveconstraintsCount"/> and <see cref="DraftingSettings.ConstraintsolveconstraintsLastRun"/>.
    /// </summary>
    public sealed class ConstraintsolveconstraintsCommand : CadCommandBase
    {
        /// <summary>
        /// The default here is 1, so an out-of-range stored value such as 3 resolves to 1, not 0.
        /// </summary>
        public const int DefaultCount = 1;

        public const int MinCount = 0;

        public const int MaxCount = 1;

        public override string Name => "CONSTRAINTSOLVECONSTRAINTS";

        public override void Start(CommandContext ctx)
        {
            var c = ResolveCount(ctx.Settings);
            Prompt = $"CONSTRAINTSOLVECONSTRAINTS (solve constraints 0-1) <{c}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Whitespace is trimmed before the empty check, so "   " counts as a bare Enter.
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            if (!TryParseCount(t, out var c))
            {
                ctx.Msg("CONSTRAINTSOLVECONSTRAINTS: solve constraints phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            // Written before Finish so that the recorded message reflects the new value.
            ctx.Settings.ConstraintsolveconstraintsCount = c;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CONSTRAINTSOLVECONSTRAINTS: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Handles bare <c>CONSTRAINTSOLVECONSTRAINTS</c> Enter; reports current setting without changing it.</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Status queries still normalize: a stored -2 is replaced by 1 here, even though
            // LastRun is not set.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            // Set on every successful change, whether it comes through OnText or through
            // RunConstraintsolveconstraints.
            ctx.Settings.ConstraintsolveconstraintsLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Non-interactive path for Ribbon / SDPhase1(A) without stdin.</summary>
        public static CommandResult RunConstraintsolveconstraints(CommandContext ctx)
            => RunConstraintsolveconstraints(ResolveCount(ctx.Settings), ctx);

        /// <summary>Non-interactive path: sets <see cref="DraftingSettings.ConstraintsolveconstraintsCount"/> to 0..1, then <see cref="Finish"/>.</summary>
        public static CommandResult RunConstraintsolveconstraints(int count, CommandContext ctx)
        {
            // For the parameterless overload, count comes from ResolveCount, so that path
            // re-stores the current value (or the default) and then marks LastRun.
            if (!IsValidCount(count))
            {
                ctx.Msg("CONSTRAINTSOLVECONSTRAINTS: solve constraints phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintsolveconstraintsCount = count;
            return Finish(ctx);
        }

        /// <summary>Back-compat when older settings omit the count (treat as schema default).</summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.ConstraintsolveconstraintsCount))
                settings.ConstraintsolveconstraintsCount = DefaultCount;
        }

        /// <summary>Current count after defaults.</summary>
        public static int ResolveCount(DraftingSettings settings)
            => !IsValidCount(settings.ConstraintsolveconstraintsCount) ? DefaultCount : settings.ConstraintsolveconstraintsCount;

        /// <summary>
        /// Accepts digits with an optional sign and surrounding whitespace, while "ON" and "1.5"
        /// fail both parses. A parsed "7" returns false with count set to 7.
        /// </summary>
        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;
            var t = input.Trim();
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;
            return IsValidCount(count);
        }

        /// <summary>
        /// Used by parsing, the Run overload, EnsureDefaults and ResolveCount, so changing MinCount
        /// or MaxCount changes all of them at once.
        /// </summary>
        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
            => $"CONSTRAINTSOLVECONSTRAINTS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintsolveconstraintsLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"CONSTRAINTSOLVECONSTRAINTS = {ResolveCount(settings)}.";
    }
}

/*
 * Stores the CONSTRAINTNOTIFY integer (0 or 1, default 1) in DraftingSettings. It offers an
 * interactive path (Start, OnEnter, OnText) and a direct one (the static RunConstraintnotify
 * overloads). Both paths validate with IsValidCount and end in Finish, which repairs any
 * out-of-range stored value, sets ConstraintnotifyLastRun, prints the result and requests a
 * redraw. A bare Enter only reports: it normalizes the stored value but does not mark a run. Only
 * numeric text is accepted, so words such as ON or OFF fail parsing.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>CONSTRAINTNOTIFY</c> — constraint notifications (integer 0..1). Default <c>1</c>; persists <see cref="DraftingSettings.ConstraintnotifyCount"/>, <see cref="DraftingSettings.ConstraintnotifyLastRun"/>.
    /// </summary>
    public sealed class ConstraintnotifyCommand : CadCommandBase
    {
        /// <summary>
        /// A stored 5 or -1 reads as 1 through ResolveCount and is overwritten with 1 by
        /// EnsureDefaults.
        /// </summary>
        public const int DefaultCount = 1;

        public const int MinCount = 0;

        public const int MaxCount = 1;

        public override string Name => "CONSTRAINTNOTIFY";

        public override void Start(CommandContext ctx)
        {
            var c = ResolveCount(ctx.Settings);
            Prompt = $"CONSTRAINTNOTIFY (thông báo ràng buộc 0-1) <{c}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null becomes empty before trimming, so null or whitespace-only text takes the same
            // report-only path as a bare Enter.
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            if (!TryParseCount(t, out var c))
            {
                ctx.Msg("CONSTRAINTNOTIFY: thông báo ràng buộc phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            // c is 0 or 1 here because TryParseCount returned true. Finish then re-checks the
            // range before setting LastRun.
            ctx.Settings.ConstraintnotifyCount = c;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CONSTRAINTNOTIFY: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Handles bare <c>CONSTRAINTNOTIFY</c> Enter; reports current setting without changing it.</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // This is the only effect a bare Enter has on the settings: an invalid stored value is
            // replaced with DefaultCount, and LastRun stays as it was.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>Marks run and redraws (viewport has no extra state yet).</summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.ConstraintnotifyLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Non-interactive path for Ribbon / SDPhase1(A) without stdin.</summary>
        public static CommandResult RunConstraintnotify(CommandContext ctx)
            => RunConstraintnotify(ResolveCount(ctx.Settings), ctx);

        /// <summary>Non-interactive path: sets <see cref="DraftingSettings.ConstraintnotifyCount"/> to 0, 1, then <see cref="Finish"/>.</summary>
        public static CommandResult RunConstraintnotify(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("CONSTRAINTNOTIFY: thông báo ràng buộc phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintnotifyCount = count;
            return Finish(ctx);
        }

        /// <summary>Back-compat when older settings omit the count (treat as schema default).</summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.ConstraintnotifyCount))
                settings.ConstraintnotifyCount = DefaultCount;
        }

        /// <summary>Current count after defaults.</summary>
        public static int ResolveCount(DraftingSettings settings)
            => !IsValidCount(settings.ConstraintnotifyCount) ? DefaultCount : settings.ConstraintnotifyCount;

        /// <summary>
        /// There is no keyword handling, so "ON" fails both parses and returns false. A numeral
        /// outside 0..1, such as "3", parses but returns false with count left at 3.
        /// </summary>
        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;
            var t = input.Trim();
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "+1"
            // yields 1. The current culture is tried only when the invariant parse fails.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        /// <summary>
        /// Shows the resolved count, so an invalid stored value prints as 1 even before
        /// EnsureDefaults writes it back.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"CONSTRAINTNOTIFY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintnotifyLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"CONSTRAINTNOTIFY = {ResolveCount(settings)}.";
    }
}

/*
 * Keeps the CONSTRAINTSOLVEMODE value, an integer 0 or 1 with default 1, in DraftingSettings. A
 * user session begins with Start, which prompts with the resolved value, and then ends in OnEnter
 * (report only), OnText (parse, store, Finish) or OnCancel. Callers without a prompt use
 * RunConstraintsolvemode, which validates and calls Finish directly. Finish is the only place that
 * sets ConstraintsolvemodeLastRun, and both it and ReportCurrent first replace an out-of-range
 * stored value with the default.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>CONSTRAINTSOLVEMODE</c> — Constraint Solve Mode (integer in [0,1]); default <c>1</c>; persists <see cref="DraftingSettings.ConstraintsolvemodeCount"/> and <see cref="DraftingSettings.ConstraintsolvemodeLastRun"/>.
    /// </summary>
    public sealed class ConstraintsolvemodeCommand : CadCommandBase
    {
        public const int DefaultCount = 1;

        public const int MinCount = 0;

        public const int MaxCount = 1;

        public override string Name => "CONSTRAINTSOLVEMODE";

        public override void Start(CommandContext ctx)
        {
            // Resolved without writing: a stored 8 is shown as <1> but stays 8 until
            // EnsureDefaults runs.
            var c = ResolveCount(ctx.Settings);
            Prompt = $"CONSTRAINTSOLVEMODE (chế độ giải ràng buộc 0–1) <{c}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // Text that parses but is out of range, such as "2", is rejected the same way as
            // non-numeric text: only the message and the Continue result follow.
            if (!TryParseCount(t, out var c))
            {
                ctx.Msg("CONSTRAINTSOLVEMODE: chế độ giải ràng buộc phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintsolvemodeCount = c;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CONSTRAINTSOLVEMODE: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Handles bare <c>CONSTRAINTSOLVEMODE</c> Enter; reports current setting without changing it.</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            // Ensures the value shown by FormatRecorded matches the stored one.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.ConstraintsolvemodeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Non-interactive path for Ribbon / SDPhase1(A) without stdin.</summary>
        public static CommandResult RunConstraintsolvemode(CommandContext ctx)
            => RunConstraintsolvemode(ResolveCount(ctx.Settings), ctx);

        /// <summary>Non-interactive path: sets <see cref="DraftingSettings.ConstraintsolvemodeCount"/> to 0..1, then <see cref="Finish"/>.</summary>
        public static CommandResult RunConstraintsolvemode(int count, CommandContext ctx)
        {
            // Rejects explicit values outside 0..1 with Continue and leaves the settings
            // untouched. Values from ResolveCount always pass.
            if (!IsValidCount(count))
            {
                ctx.Msg("CONSTRAINTSOLVEMODE: chế độ giải ràng buộc phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintsolvemodeCount = count;
            return Finish(ctx);
        }

        /// <summary>Back-compat when older settings omit the count (treat as schema default).</summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            // For example, a stored -1 is rewritten as 1. A stored 0 is kept, since 0 is valid
            // even though it differs from the default.
            if (!IsValidCount(settings.ConstraintsolvemodeCount))
                settings.ConstraintsolvemodeCount = DefaultCount;
        }

        /// <summary>Current count after defaults.</summary>
        public static int ResolveCount(DraftingSettings settings)
            => !IsValidCount(settings.ConstraintsolvemodeCount) ? DefaultCount : settings.ConstraintsolvemodeCount;

        /// <summary>
        /// There are no ON/OFF keywords, and the current-culture parse runs only when the invariant
        /// parse fails. Returns false for unparsable text and for out-of-range numbers such as -1.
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

        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        /// <summary>
        /// Reports the resolved count next to the raw lastRun flag, without writing either one.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"CONSTRAINTSOLVEMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintsolvemodeLastRun ? "true" : "false")}";

        /// <summary>
        /// Also uses ResolveCount, though after the EnsureDefaults call in Finish the stored and
        /// resolved values are equal.
        /// </summary>
        public static string FormatRecorded(DraftingSettings settings)
            => $"CONSTRAINTSOLVEMODE = {ResolveCount(settings)}.";
    }
}

/*
 * Keeps the CONSTRAINTNAMEFORMAT value in DraftingSettings as an integer 0 or 1, with a default of
 * 0. It can be reached interactively through Start, OnEnter and OnText, or directly through the
 * static RunConstraintnameformat overloads. Every path that writes a value ends in Finish, which
 * repairs an out-of-range stored value, sets ConstraintnameformatLastRun, prints the recorded
 * value and requests a redraw. Reads go through ResolveCount, which substitutes the default
 * without writing it. Typed input accepts ON or OFF in any letter case as well as integers.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>CONSTRAINTNAMEFORMAT</c> — constraint name format. Default prompt (0..1) <c>0</c>; <c>Tắt</c> 0, <c>Bật</c> 1; persists <see cref="DraftingSettings.ConstraintnameformatCount"/> and <see cref="DraftingSettings.ConstraintnameformatLastRun"/>.
    /// </summary>
    public sealed class ConstraintnameformatCommand : CadCommandBase
    {
        public const int DefaultCount = 0;

        public const int MinCount = 0;

        public const int MaxCount = 1;

        public override string Name => "CONSTRAINTNAMEFORMAT";

        public override void Start(CommandContext ctx)
        {
            // Start only reads: the prompt and the status message use the resolved value, and an
            // invalid stored count is not written back here.
            var c = ResolveCount(ctx.Settings);
            Prompt = $"CONSTRAINTNAMEFORMAT (định dạng tên ràng buộc 0=tắt 1=bật, ON/OFF) <{c}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // On a rejected entry such as "2" or "yes", the setting is left as it was and Continue
            // is returned instead of Completed, so LastRun is not touched.
            if (!TryParseCount(t, out var c))
            {
                ctx.Msg("CONSTRAINTNAMEFORMAT: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintnameformatCount = c;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CONSTRAINTNAMEFORMAT: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Handles bare <c>CONSTRAINTNAMEFORMAT</c> Enter; reports current setting without changing it.</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>Marks run and redraws (viewport has no extra state yet).</summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            // Re-applies the range rule so the stored value and the FormatRecorded message agree.
            // LastRun is set only here in this class, so a bare Enter never marks a run.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.ConstraintnameformatLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Non-interactive path for Ribbon / SDPhase1(A) without stdin.</summary>
        public static CommandResult RunConstraintnameformat(CommandContext ctx)
            => RunConstraintnameformat(ResolveCount(ctx.Settings), ctx);

        /// <summary>Non-interactive path: sets <see cref="DraftingSettings.ConstraintnameformatCount"/> to 0..1, then <see cref="Finish"/>.</summary>
        public static CommandResult RunConstraintnameformat(int count, CommandContext ctx)
        {
            // The parameterless overload passes ResolveCount, which is always 0 or 1, so it never
            // fails here: it re-stores the current value (or the default) and marks LastRun.
            if (!IsValidCount(count))
            {
                ctx.Msg("CONSTRAINTNAMEFORMAT: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintnameformatCount = count;
            return Finish(ctx);
        }

        /// <summary>Back-compat when older settings omit the count (treat as schema default).</summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.ConstraintnameformatCount))
                settings.ConstraintnameformatCount = DefaultCount;
        }

        /// <summary>Current count after defaults.</summary>
        public static int ResolveCount(DraftingSettings settings)
            => !IsValidCount(settings.ConstraintnameformatCount) ? DefaultCount : settings.ConstraintnameformatCount;

        /// <summary>
        /// Returns true only for 0 or 1. On false, count may still hold a parsed out-of-range
        /// number such as 5, so callers must check the return value before using it.
        /// </summary>
        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;
            var t = input.Trim();
            // The keywords are checked before numeric parsing. ON and OFF ignore letter case
            // ("on", "On"), while the digit shortcuts need the exact trimmed text "1" or "0".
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
            // Other numerals such as "+1" or "-0" reach this step. The invariant culture is tried
            // first and the current culture only if that fails; if both fail, count ends as 0 and
            // false is returned.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        /// <summary>
        /// Shows the resolved count, so an invalid stored value displays as 0, while lastRun is
        /// printed straight from the flag.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"CONSTRAINTNAMEFORMAT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintnameformatLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"CONSTRAINTNAMEFORMAT = {ResolveCount(settings)}.";
    }
}

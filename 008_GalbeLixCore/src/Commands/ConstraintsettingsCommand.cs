/*
 * Maintains the CONSTRAINTSETTINGS flag as 0 or 1 (default 0) in DraftingSettings. Typed text is
 * parsed by TryParseCount, stored, and then passed to Finish. The static RunConstraintsettings
 * overloads reach Finish the same way after an IsValidCount check. Finish and ReportCurrent both
 * call EnsureDefaults first, so an out-of-range stored value is replaced by 0 before any message
 * is built. Only integers are accepted, not ON or OFF.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>CONSTRAINTSETTINGS</c> — Constraint Settings flag. Integer in [0,1]; default <c>0</c>; persists <see cref="DraftingSettings.ConstraintsettingsCount"/> and <see cref="DraftingSettings.ConstraintsettingsLastRun"/>.
    /// </summary>
    public sealed class ConstraintsettingsCommand : CadCommandBase
    {
        public const int DefaultCount = 0;

        public const int MinCount = 0;

        public const int MaxCount = 1;

        public override string Name => "CONSTRAINTSETTINGS";

        public override void Start(CommandContext ctx)
        {
            var c = ResolveCount(ctx.Settings);
            Prompt = $"CONSTRAINTSETTINGS (constraint settings flag 0-1) <{c}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            // An empty or null entry is routed to OnEnter, which reports the value but does not
            // mark a run.
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // On failure nothing is stored and Continue is returned. For example, "1.0" fails
            // because NumberStyles.Integer does not allow a decimal point.
            if (!TryParseCount(t, out var c))
            {
                ctx.Msg("CONSTRAINTSETTINGS: constraint settings flag phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintsettingsCount = c;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CONSTRAINTSETTINGS: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Handles bare <c>CONSTRAINTSETTINGS</c> Enter; reports current setting without changing it.</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// This is the shared end point of every successful change. It normalizes the stored value,
        /// sets ConstraintsettingsLastRun, prints the recorded count, requests a redraw and returns
        /// Completed.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.ConstraintsettingsLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Non-interactive path for Ribbon / SDPhase1(A) without stdin.</summary>
        public static CommandResult RunConstraintsettings(CommandContext ctx)
            => RunConstraintsettings(ResolveCount(ctx.Settings), ctx);

        /// <summary>Non-interactive path: sets <see cref="DraftingSettings.ConstraintsettingsCount"/> to 0..1, then <see cref="Finish"/>.</summary>
        public static CommandResult RunConstraintsettings(int count, CommandContext ctx)
        {
            // Invalid explicit values return Continue with a message and change nothing. The
            // parameterless overload always passes, since ResolveCount yields 0 or 1.
            if (!IsValidCount(count))
            {
                ctx.Msg("CONSTRAINTSETTINGS: constraint settings flag phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.ConstraintsettingsCount = count;
            return Finish(ctx);
        }

        /// <summary>Back-compat when older settings omit the count (treat as schema default).</summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            // A stored 4 is rewritten as 0 here, while a stored 0 or 1 is left alone.
            if (!IsValidCount(settings.ConstraintsettingsCount))
                settings.ConstraintsettingsCount = DefaultCount;
        }

        /// <summary>Current count after defaults.</summary>
        public static int ResolveCount(DraftingSettings settings)
            => !IsValidCount(settings.ConstraintsettingsCount) ? DefaultCount : settings.ConstraintsettingsCount;

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;
            var t = input.Trim();
            // Tries the invariant culture, then the current culture. Only a parsed value within
            // 0..1 returns true; on false, the out value must be ignored.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        /// <summary>
        /// lastRun reads the raw flag, which only Finish sets to true in this class.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"CONSTRAINTSETTINGS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintsettingsLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"CONSTRAINTSETTINGS = {ResolveCount(settings)}.";
    }
}

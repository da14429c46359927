/*
 * Shows or changes the TRACEFADECTL whole number stored in DraftingSettings.TracefadectlCount,
 * which is accepted only within 0 to 90 and falls back to 50. Typed text passes through
 * TryParseCount and is stored. Finish then sets TracefadectlLastRun, echoes the value and redraws.
 * The static RunTracefadectl overloads reach the same Finish without prompting. ResolveCount only
 * reads, substituting 50 for an out-of-range stored value, while EnsureDefaults writes that 50
 * back into the settings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>TRACEFADECTL: tracefadectl khi duong TRACE = 50.</summary>
    public sealed class TracefadectlCommand : CadCommandBase
    {
        public override string Name => "TRACEFADECTL";
        /// <summary>
        /// Used wherever the stored value falls outside MinCount..MaxCount; for example, a stored
        /// 120 is shown, and later saved, as 50.
        /// </summary>
        public const int DefaultCount = 50;
        public const int MinCount = 0;
        public const int MaxCount = 90;

        public override void Start(CommandContext ctx)
        {
            // Only reads: a stored 120 shows as <50> in the prompt but stays stored until
            // EnsureDefaults runs.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"TRACEFADECTL (tracefadectl 0-90) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var raw = (text ?? "").Trim();
            // Blank or null input goes to OnEnter, which reports the value and completes without
            // taking a new one.
            if (raw.Length == 0) return OnEnter(ctx);
            if (!TryParseCount(raw, out var count))
            {
                ctx.Msg("TRACEFADECTL: tracefadectl phải là số nguyên từ 0 đến 90.");
                // Continue rather than Completed leaves the command running, so another entry can
                // be typed.
                return CommandResult.Continue;
            }

            ctx.Settings.TracefadectlCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TRACEFADECTL: đã hủy.");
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
            ctx.Settings.TracefadectlLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// With an out-of-range stored value this stores 50, because ResolveCount has already
        /// returned the default.
        /// </summary>
        public static CommandResult RunTracefadectl(CommandContext ctx)
            => RunTracefadectl(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunTracefadectl(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("TRACEFADECTL: tracefadectl phải là số nguyên từ 0 đến 90.");
                return CommandResult.Continue;
            }

            ctx.Settings.TracefadectlCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.TracefadectlCount))
                settings.TracefadectlCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.TracefadectlCount)
                ? settings.TracefadectlCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            // On a range failure the parsed number stays here: "95" leaves 95 in count yet the
            // method returns false.
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var raw = input.Trim();
            // The invariant culture is tried first, then the current culture; text beyond the int
            // range fails both and returns false.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        /// <summary>
        /// Inclusive at both ends: 0 and 90 pass, -1 and 91 fail.
        /// </summary>
        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
        {
            // Shows the resolved count, which may differ from the stored one, but prints lastRun
            // exactly as stored.
            return $"TRACEFADECTL hiện tại: count={ResolveCount(settings)}, " +
                   $"lastRun={(settings.TracefadectlLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
            => $"TRACEFADECTL = {ResolveCount(settings)}.";
    }
}

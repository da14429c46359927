/*
 * Reads and sets the VWHEEL value, an integer 0 or 1 kept in ctx.Settings.VwheelCount. Start
 * prompts with the stored value, falling back to 0 when it is out of range. Pressing Enter or
 * sending blank text only reports the state. A valid number is stored, and Finish sets
 * VwheelLastRun, prints the value and redraws; anything else prints an error while the command
 * waits for more input. The two RunVwheel overloads reach the same storing path from code.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands
{
    /// <summary>Bánh xe xem 0–1 (VWHEEL).</summary>
    public sealed class VwheelCommand : CadCommandBase
    {
        public override string Name => "VWHEEL";

        /// <summary>Phạm vi cho phép.</summary>
        public const int DefaultCount = 0;
        /// <summary>
        /// The range is inclusive, so only 0 and 1 pass IsValidCount. Invalid stored values are
        /// replaced by, or shown as, DefaultCount 0.
        /// </summary>
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveCount(ctx.Settings);
            Prompt = $"VWHEEL (bánh xe xem 0-1) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        /// <summary>
        /// The text is trimmed before the blank check, so null or all-space input behaves like
        /// Enter.
        /// </summary>
        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            if (!TryParseCount(t, out var count))
            {
                ctx.Msg("VWHEEL: bánh xe xem phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            // Only values that TryParseCount has already range-checked reach this store.
            ctx.Settings.VwheelCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("VWHEEL: đã hủy.");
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
            ctx.Settings.VwheelLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// With a stored 3, this resolves to 0, stores 0 and records the run, so it also repairs an
        /// invalid setting.
        /// </summary>
        public static CommandResult RunVwheel(CommandContext ctx) =>
            RunVwheel(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunVwheel(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("VWHEEL: bánh xe xem phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.VwheelCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.VwheelCount))
                settings.VwheelCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.VwheelCount))
                return DefaultCount;
            return settings.VwheelCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            // The trimmed text is parsed with the invariant culture, then the current culture. For
            // example, "1" gives true, while "-1" parses but fails the range check and returns
            // false with count -1.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) =>
            count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings) =>
            $"VWHEEL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.VwheelLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"VWHEEL = {ResolveCount(settings)}.";
    }
}

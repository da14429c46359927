/*
 * Reads and sets WHITETOOLBARS, an integer 0 or 1 stored in ctx.Settings.WhitetoolbarsCount. Start
 * prompts with the stored value, or with 0 when it is outside the range. Blank input reports the
 * state and completes. A number that TryParseCount accepts is stored, and Finish sets
 * WhitetoolbarsLastRun, prints the value and redraws; other input prints the range while the
 * command keeps waiting. RunWhitetoolbars applies a value the same way without text.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands
{
    /// <summary>Thanh công cụ trắng 0–1 (WHITETOOLBARS).</summary>
    public sealed class WhitetoolbarsCommand : CadCommandBase
    {
        public override string Name => "WHITETOOLBARS";

        /// <summary>Phạm vi cho phép.</summary>
        public const int DefaultCount = 0;
        /// <summary>
        /// Both bounds are inclusive. DefaultCount 0 is what EnsureDefaults and ResolveCount fall
        /// back to for out-of-range values.
        /// </summary>
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveCount(ctx.Settings);
            Prompt = $"WHITETOOLBARS (thanh công cụ trắng 0-1) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // A parse failure and an out-of-range number such as "2" give the same message and
            // return Continue, so the user can type again.
            if (!TryParseCount(t, out var count))
            {
                ctx.Msg("WHITETOOLBARS: thanh công cụ trắng phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.WhitetoolbarsCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("WHITETOOLBARS: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>
        /// Completes without marking a run or redrawing, although EnsureDefaults may first reset an
        /// invalid stored value to 0.
        /// </summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.WhitetoolbarsLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-stores the resolved value; a stored 4 becomes 0 before Finish records the run.
        /// </summary>
        public static CommandResult RunWhitetoolbars(CommandContext ctx) =>
            RunWhitetoolbars(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunWhitetoolbars(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("WHITETOOLBARS: thanh công cụ trắng phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.WhitetoolbarsCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.WhitetoolbarsCount))
                settings.WhitetoolbarsCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.WhitetoolbarsCount))
                return DefaultCount;
            return settings.WhitetoolbarsCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            // Invariant culture is tried before the current culture. NumberStyles.Integer lets
            // through surrounding spaces and a leading sign, so "+1" parses to 1.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) =>
            count >= MinCount && count <= MaxCount;

        /// <summary>
        /// Shows the resolved count, not the raw field, so a bad stored value appears as 0.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings) =>
            $"WHITETOOLBARS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.WhitetoolbarsLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"WHITETOOLBARS = {ResolveCount(settings)}.";
    }
}

// ============================================================
//  LayerevalCommand.cs
//  LAYEREVAL — đánh giá layer (int 0-2). DefaultCount 0. Ctx.Settings.LayerevalLastRun.
//  Lưu DraftingSettings.LayerevalCount — MVP PARTIAL
// ============================================================
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// LAYEREVAL — đánh giá layer (MVP PARTIAL).
    /// </summary>
    public sealed class LayerevalCommand : CadCommandBase
    {
        /// <summary>
        /// Counts from 0 to 2 are valid; any other stored LayerevalCount is treated as 0.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 2;

        public override string Name => "LAYEREVAL";

        /// <summary>
        /// The prompt uses the resolved count, so an out-of-range stored value appears as &lt;0&gt;
        /// and is left in settings for now.
        /// </summary>
        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = "LAYEREVAL (đánh giá layer 0-2) <"
                + current + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        /// <summary>
        /// Blank input reports through OnEnter. Unparsable or out-of-range text prints the 0-2
        /// error and returns Continue without writing.
        /// </summary>
        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return OnEnter(ctx);
            }

            int count;
            if (!TryParseCount(trimmed, out count))
            {
                ctx.Msg("LAYEREVAL: đánh giá layer phải là số nguyên từ 0 đến 2.");
                return CommandResult.Continue;
            }

            // Only a count that TryParseCount accepted, 0, 1 or 2, is stored here.
            ctx.Settings.LayerevalCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("LAYEREVAL: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>
        /// EnsureDefaults can write 0 back before the status line, so even a plain Enter may change
        /// settings.
        /// </summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// Shared ending: it repairs the count, marks LayerevalLastRun, prints the recorded value
        /// and redraws.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.LayerevalLastRun = true;

            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-applies the resolved stored count, falling back to 0 for an invalid stored value.
        /// </summary>
        public static CommandResult RunLayereval(CommandContext ctx)
        {
            return RunLayereval(ResolveCount(ctx.Settings), ctx);
        }

        /// <summary>
        /// Checks the range before storing, because direct callers can pass any int, for example 4.
        /// </summary>
        public static CommandResult RunLayereval(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("LAYEREVAL: đánh giá layer phải là số nguyên từ 0 đến 2.");
                return CommandResult.Continue;
            }

            ctx.Settings.LayerevalCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.LayerevalCount))
            {
                settings.LayerevalCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.LayerevalCount))
            {
                return DefaultCount;
            }
            return settings.LayerevalCount;
        }

        /// <summary>
        /// The invariant parse runs first and the current culture second. "+2" gives 2 and passes;
        /// "-1" parses but fails the range check, so false is returned.
        /// </summary>
        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            string trimmed = input.Trim();

            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        /// <summary>
        /// Shows the resolved count, so an invalid stored value is displayed as 0, followed by the
        /// last-run flag.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
        {
            int count = ResolveCount(settings);
            return "LAYEREVAL hiện tại: count=" + count
                + ", lastRun=" + (settings.LayerevalLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "LAYEREVAL = " + ResolveCount(settings) + ".";
        }
    }
}

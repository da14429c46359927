/*
 * Reads or sets the integer setting GfclrstateCount, which is kept within MinCount..MaxCount (0 to
 * 1) and falls back to 0. Interactive input goes from OnText through TryParseCount, which accepts
 * only in-range integers. The value is then stored, and Finish marks GfclrstateLastRun, prints the
 * recorded count and requests a redraw. The static RunGfclrstate overloads reach the same Finish
 * path for callers that bypass the prompt. ResolveCount substitutes the default for an
 * out-of-range value without saving it; EnsureDefaults writes that fallback back into the
 * settings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class GfclrstateCommand : CadCommandBase
    {
        /// <summary>
        /// The default equals the minimum, so a stored -4 or 7 resolves to 0.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "GFCLRSTATE";

        public override void Start(CommandContext ctx)
        {
            var count = ResolveCount(ctx.Settings);

            Prompt = $"GFCLRSTATE (trạng thái màu gradient 0-1) <{count}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            // Empty or null input counts as Enter and only reports the current state.
            if (trimmed.Length == 0) return OnEnter(ctx);

            // Non-numeric text and out-of-range numbers such as "2" get the same message, and the
            // command keeps waiting for input.
            if (!TryParseCount(trimmed, out var count))
            {
                ctx.Msg("GFCLRSTATE: trạng thái màu gradient phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.GfclrstateCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("GFCLRSTATE: đã hủy.");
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
            // An out-of-range stored count is repaired before the message is built, so the printed
            // value and the settings agree.
            EnsureDefaults(ctx.Settings);

            ctx.Settings.GfclrstateLastRun = true;

            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunGfclrstate(CommandContext ctx)
        {
            // Re-applies the current value, or 0 if it is invalid, so the call only persists the
            // fallback, marks lastRun, prints and redraws.
            return RunGfclrstate(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunGfclrstate(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("GFCLRSTATE: trạng thái màu gradient phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.GfclrstateCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.GfclrstateCount))
            {
                settings.GfclrstateCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            // Used for display and prompts; it never changes the settings.
            return IsValidCount(settings.GfclrstateCount)
                ? settings.GfclrstateCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            // NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
            // point, so "+1" parses and "1.0" fails. Text beyond the Int32 range fails both parses
            // instead of throwing.
            if (!int.TryParse(
                    t,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out count)
                && !int.TryParse(
                    t,
                    NumberStyles.Integer,
                    CultureInfo.CurrentCulture,
                    out count))
            {
                return false;
            }

            // A parsed value outside the range still returns false, but count keeps the parsed
            // number; callers must rely on the return value.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            return $"GFCLRSTATE hiện tại: count={count}, lastRun={(settings.GfclrstateLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            var count = ResolveCount(settings);
            return $"GFCLRSTATE = {count}.";
        }
    }
}

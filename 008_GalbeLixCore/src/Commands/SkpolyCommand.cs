/*
 * Stores a 0-or-1 sketch-polyline flag in the shared DraftingSettings as SkpolyCount, where SKETCH
 * reads it. Start shows the current value as the prompt default. Valid typed text is written to
 * settings, and then Finish marks SkpolyLastRun and redraws. Enter or blank text only reports the
 * status. ResolveCount clamps a value for display without writing it, while EnsureDefaults writes
 * the default back over an out-of-range stored value.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class SkpolyCommand : CadCommandBase
    {
        /// <summary>
        /// IsValidCount accepts MinCount through MaxCount inclusive, so only 0 and 1 pass;
        /// DefaultCount stands in for anything else.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "SKPOLY";

        public override void Start(CommandContext ctx)
        {
            // ResolveCount clamps for display only: a stored 5 shows as <0> but stays 5 in
            // settings until EnsureDefaults runs.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"SKPOLY (sinh polyline sketch 0-1) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Enter chỉ báo trạng thái (giống PEUO Enter-only = informational).
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var input = (text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(input))
                return OnEnter(ctx);

            // Rejected input, such as "2" or a word, returns Continue so the prompt stays open for
            // another try.
            if (!TryParseCount(input, out var count))
            {
                ctx.Msg("SKPOLY: sinh polyline sketch phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.SkpolyCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("SKPOLY: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Normalizing before formatting means Enter can change settings: a stored -1 is
            // rewritten to 0 here.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            // LastRun is set on every successful finish, whatever the value, and FormatStatus
            // reports it later.
            ctx.Settings.SkpolyLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunSkpoly(CommandContext ctx)
            => RunSkpoly(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunSkpoly(int count, CommandContext ctx)
        {
            // The count is checked again here because this entry point takes it straight from
            // callers, not from TryParseCount.
            if (!IsValidCount(count))
            {
                ctx.Msg("SKPOLY: sinh polyline sketch phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.SkpolyCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.SkpolyCount))
                settings.SkpolyCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.SkpolyCount))
                return DefaultCount;
            return settings.SkpolyCount;
        }

        public static bool TryParseCount(string? input, out int count)
        {
            count = DefaultCount;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var text = input.Trim();
            // The invariant culture is tried first, then the current culture. A number outside
            // 0..1 still parses but returns false, and count keeps the parsed number.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
            => $"SKPOLY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SkpolyLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"SKPOLY = {ResolveCount(settings)} (SKETCH dùng).";
    }
}

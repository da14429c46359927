/*
 * Shows or sets the hatch count warning threshold in DraftingSettings.HpobjwarningCount, which
 * accepts any int from 0 up and defaults to 10000. OnText parses the typed text and hands it to
 * SetHpobjwarning. RunHpobjwarning(int, ...) performs the same validate, store and Finish steps
 * for callers outside the prompt. Each reader uses ResolveCount, so a negative stored value shows
 * as 10000, and EnsureDefaults makes that replacement permanent on report or finish.
 */
using GalbeLix.Core;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    /// <summary>HPOBJWARNING — hatch count warning threshold (default 10000, minimum 0).</summary>
    public sealed class HpobjwarningCommand : CadCommandBase
    {
        public const int DefaultCount = 10000;
        /// <summary>
        /// Zero is allowed, unlike HPMAXLINES, whose minimum is 1; only negative values are
        /// invalid.
        /// </summary>
        public const int MinCount = 0;

        public override string Name => "HPOBJWARNING";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"HPOBJWARNING (ngưỡng cảnh báo số hatch ≥ 0) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string? text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
            {
                // A blank entry completes after reporting and does not mark HpobjwarningLastRun.
                return OnEnter(ctx);
            }

            if (!TryParseCount(t, out var count))
            {
                ctx.Msg("HPOBJWARNING: ngưỡng cảnh báo số hatch phải là số nguyên ≥ 0.");
                return CommandResult.Continue;
            }

            // The count has passed TryParseCount, so SetHpobjwarning's own check succeeds and the
            // value is stored.
            return SetHpobjwarning(count, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPOBJWARNING: đã hủy.");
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
            // EnsureDefaults runs before the flag and the message, so the printed threshold is the
            // one actually stored.
            ctx.Settings.HpobjwarningLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetHpobjwarning(int count, CommandContext ctx)
        {
            // For example, -1 prints the message and returns Continue, while 0 is stored and
            // recorded as HPOBJWARNING = 0.
            if (!IsValidCount(count))
            {
                ctx.Msg("HPOBJWARNING: ngưỡng cảnh báo số hatch phải là số nguyên ≥ 0.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpobjwarningCount = count;
            return Finish(ctx);
        }

        public static CommandResult RunHpobjwarning(CommandContext ctx)
        {
            // A stored -7 resolves to 10000, so this call stores 10000, sets the flag and reports
            // it.
            return RunHpobjwarning(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunHpobjwarning(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("HPOBJWARNING: ngưỡng cảnh báo số hatch phải là số nguyên ≥ 0.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpobjwarningCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpobjwarningCount))
            {
                settings.HpobjwarningCount = DefaultCount;
            }
        }

        /// <summary>
        /// This is a pure read with a fallback. EnsureDefaults applies the same test but writes
        /// DefaultCount into the settings.
        /// </summary>
        public static int ResolveCount(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpobjwarningCount))
            {
                return DefaultCount;
            }

            return settings.HpobjwarningCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string t = input.Trim();
            // Text such as "1e4" or "10.5" fails both parses, because NumberStyles.Integer accepts
            // neither exponents nor decimals.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            // With no upper limit, every non-negative int up to int.MaxValue is a valid threshold.
            return count >= MinCount;
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            int count = ResolveCount(settings);
            return $"HPOBJWARNING hiện tại: count={count}, lastRun={(settings.HpobjwarningLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return $"HPOBJWARNING = {ResolveCount(settings)}.";
        }
    }
}

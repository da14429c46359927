/*
 * Handles the PREVIEWDELAY command, which keeps an integer from 0 to 10000 in the shared
 * DraftingSettings. Typed text goes through OnText, is trimmed and parsed by TryParseCount, and on
 * success is stored and passed to Finish. Finish repairs the value, sets the last-run flag, prints
 * the value and asks for a redraw. Plain Enter only reports the current state through
 * ReportCurrent. Reads go through ResolveCount, which substitutes the default for an out-of-range
 * stored value without writing it, while EnsureDefaults writes that repair back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// PREVIEWDELAY - stores <see cref="DraftingSettings.PreviewdelayCount"/> (0–10000, default 0).
    /// </summary>
    public sealed class PreviewdelayCommand : CadCommandBase
    {
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 10000;

        public override string Name => "PREVIEWDELAY";

        public override void Start(CommandContext ctx)
        {
            // Start does not repair the stored value: with 20000 stored, the prompt shows <0>
            // while the settings still hold 20000 until ReportCurrent or Finish runs.
            int current = ResolveCount(ctx.Settings);
            Prompt = $"PREVIEWDELAY (previewdelay 0-10000) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return OnEnter(ctx);
            }

            if (!TryParseCount(trimmed, out int count))
            {
                ctx.Msg("PREVIEWDELAY: previewdelay phải là số nguyên từ 0 đến 10000.");
                return CommandResult.Continue;
            }

            ctx.Settings.PreviewdelayCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("PREVIEWDELAY: đã hủy.");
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
            // Only the paths that store a value set this flag; ReportCurrent leaves it as it was.
            ctx.Settings.PreviewdelayLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunPreviewdelay(CommandContext ctx)
        {
            // ResolveCount always yields a value in range, so this overload never reaches the
            // error branch. It rewrites the resolved value, e.g. a stored 20000 becomes 0.
            return RunPreviewdelay(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunPreviewdelay(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("PREVIEWDELAY: previewdelay phải là số nguyên từ 0 đến 10000.");
                return CommandResult.Continue;
            }

            ctx.Settings.PreviewdelayCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.PreviewdelayCount))
            {
                settings.PreviewdelayCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.PreviewdelayCount))
            {
                return DefaultCount;
            }

            return settings.PreviewdelayCount;
        }

        /// <summary>
        /// Parses an integer previewdelay from command-line style input.
        /// Empty input is not valid; use OnEnter to report the current value.
        /// </summary>
        public static bool TryParseCount(string input, out int count)
        {
            count = DefaultCount;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string trimmed = input.Trim();
            // NumberStyles.Integer allows surrounding spaces and a leading sign but no group
            // separators, so "1,000" fails both attempts. The current culture is tried second for
            // its own sign symbols.
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            // count keeps the parsed number even when this returns false, e.g. "-5" leaves -5, so
            // callers must rely on the return value.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            // lastRun is written as lowercase true/false by hand rather than via bool.ToString,
            // which would give True/False.
            return $"PREVIEWDELAY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PreviewdelayLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"PREVIEWDELAY = {ResolveCount(settings)}.";
        }
    }
}

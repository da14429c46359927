/*
 * Lets a user view or set the CAPTURETHUMBNAILS integer setting, which the code keeps within 0 to
 * 2 and defaults to 1. Start shows the current value without changing storage. Typed text is
 * trimmed, parsed and range-checked before it is written, while Enter or blank input only reports.
 * Every successful set goes through Finish, which repairs an out-of-range stored value, marks the
 * setting as run, echoes it and redraws. The static helpers let other callers use the same
 * validation and recording without the interactive prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    public sealed class CapturethumbnailsCommand : CadCommandBase
    {
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 2;

        public override string Name { get { return "CAPTURETHUMBNAILS"; } }

        public override void Start(CommandContext ctx)
        {
            // ResolveCount reads without writing, so an invalid stored count shows as 1 in the
            // prompt while the stored field stays as it is until ReportCurrent or Finish runs.
            int current = ResolveCount(ctx.Settings);
            Prompt = "CAPTURETHUMBNAILS (chụp thumbnail 0-2) <" + current + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = (text ?? "").Trim();
            if (input.Length == 0)
            {
                return OnEnter(ctx);
            }

            int count;
            // Parse failure and out-of-range input both land here. For example, "5" parses to 5
            // but fails the 0–2 check, so the command keeps prompting instead of completing.
            if (!TryParseCount(input, out count))
            {
                ctx.Msg("CAPTURETHUMBNAILS: chụp thumbnail phải là số nguyên từ 0 đến 2.");
                return CommandResult.Continue;
            }

            ctx.Settings.CapturethumbnailsCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CAPTURETHUMBNAILS: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Repairs the stored count before formatting so the report and the stored value agree.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            // This flag is set only here and is never cleared by this class, so lastRun in the
            // status line turns true after the first successful set.
            ctx.Settings.CapturethumbnailsLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunCapturethumbnails(CommandContext ctx)
        {
            // ResolveCount always yields a value in range, so this overload re-stores the current
            // or default count and records a run.
            return RunCapturethumbnails(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunCapturethumbnails(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("CAPTURETHUMBNAILS: chụp thumbnail phải là số nguyên từ 0 đến 2.");
                return CommandResult.Continue;
            }

            ctx.Settings.CapturethumbnailsCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.CapturethumbnailsCount))
            {
                settings.CapturethumbnailsCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.CapturethumbnailsCount))
            {
                return DefaultCount;
            }

            return settings.CapturethumbnailsCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string trimmed = input.Trim();
            // Invariant culture is tried first so plain ASCII digits always parse the same way.
            // The current culture is a fallback for its own sign symbols.
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            // A number that parses but is out of range returns false while leaving that number in
            // count, so callers must check the result rather than the out value.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            return "CAPTURETHUMBNAILS hiện tại: count="
                + ResolveCount(settings)
                + ", lastRun=" + (settings.CapturethumbnailsLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "CAPTURETHUMBNAILS = " + ResolveCount(settings) + ".";
        }
    }
}

/*
 * Handles the PREVIEWFILTER command, which keeps a bit-flag value from 0 to 63 in
 * DraftingSettings, with 7 as the default. Typed text is trimmed and parsed by TryParseCount, and
 * a value in range is stored and passed to Finish. Finish repairs the setting, marks the last run,
 * prints the value and requests a redraw, while Enter only reports the state. ResolveCount returns
 * 7 for any stored value outside the range without writing it, and EnsureDefaults performs the
 * same repair in place.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// PREVIEWFILTER - preview filter bitflags (0–63; default 7).
    /// Stores <see cref="DraftingSettings.PreviewfilterCount"/>.
    /// </summary>
    public sealed class PreviewfilterCommand : CadCommandBase
    {
        public const int DefaultCount = 7;
        public const int MinCount = 0;
        /// <summary>
        /// 63 is the largest number that fits in six bits, so the range covers every combination of
        /// six flags and nothing above them.
        /// </summary>
        public const int MaxCount = 63;

        public override string Name => "PREVIEWFILTER";

        public override void Start(CommandContext ctx)
        {
            // The prompt shows the resolved value, so a stored 100 appears as <7> while the
            // setting still holds 100 until Enter or Finish repairs it.
            int current = ResolveCount(ctx.Settings);
            Prompt = $"PREVIEWFILTER (bitflags lọc xem trước 0-63) <{current}>:";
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
                ctx.Msg("PREVIEWFILTER: bitflags lọc xem trước phải là số nguyên từ 0 đến 63.");
                return CommandResult.Continue;
            }

            ctx.Settings.PreviewfilterCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("PREVIEWFILTER: đã hủy.");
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
            ctx.Settings.PreviewfilterLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunPreviewfilter(CommandContext ctx)
        {
            // Stores the resolved value back, e.g. a stored 100 becomes 7. It always reaches
            // Finish because ResolveCount never returns an out-of-range number.
            return RunPreviewfilter(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunPreviewfilter(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("PREVIEWFILTER: bitflags lọc xem trước phải là số nguyên từ 0 đến 63.");
                return CommandResult.Continue;
            }

            ctx.Settings.PreviewfilterCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.PreviewfilterCount))
            {
                settings.PreviewfilterCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.PreviewfilterCount))
            {
                return DefaultCount;
            }

            return settings.PreviewfilterCount;
        }

        /// <summary>
        /// Parses an integer previewfilter bitmask from command-line style input.
        /// Empty input is not valid; use OnEnter to report the current value.
        /// </summary>
        public static bool TryParseCount(string input, out int count)
        {
            // Blank input leaves count at 0 rather than the default 7, so callers should rely on
            // the return value, not on count.
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string trimmed = input.Trim();
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            // Inputs such as "64" or "-1" parse but fail here, with count still holding the parsed
            // number.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            // Reports through ResolveCount, so an invalid stored value is shown as 7 even before
            // EnsureDefaults has written it back.
            return $"PREVIEWFILTER hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PreviewfilterLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"PREVIEWFILTER = {ResolveCount(settings)}.";
        }
    }
}

/*
 * Shows or sets the hatch area count limit in DraftingSettings.HpmaxareasCount, which accepts any
 * int from 0 up and defaults to 100. Start prompts with the resolved value and prints the status.
 * OnText either reports on empty input or parses, stores and calls Finish. Finish repairs the
 * stored value through EnsureDefaults, sets HpmaxareasLastRun, prints the recorded limit and asks
 * for a redraw.
 */
using GalbeLix.Core;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    /// <summary>HPMAXAREAS — hatch area count limit (0–2147483647, default 100).</summary>
    public sealed class HpmaxareasCommand : CadCommandBase
    {
        public const int DefaultCount = 100;
        public const int MinCount = 0;
        /// <summary>
        /// MaxCount equals int.MaxValue, so the upper check in IsValidCount can never fail, and
        /// only negative numbers are out of range.
        /// </summary>
        public const int MaxCount = 2147483647;

        public override string Name => "HPMAXAREAS";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"HPMAXAREAS (giới hạn số vùng hatch 0–2147483647) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string? text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
            {
                return OnEnter(ctx);
            }

            // TryParseCount is the only check on typed text. "-3" parses but fails the range test,
            // so the message is printed and Continue is returned with the setting untouched.
            if (!TryParseCount(t, out var count))
            {
                ctx.Msg("HPMAXAREAS: giới hạn số vùng hatch phải là số nguyên từ 0 đến 2147483647.");
                return CommandResult.Continue;
            }

            // TryParseCount has already proved the value valid, so it is stored directly without
            // going through RunHpmaxareas.
            ctx.Settings.HpmaxareasCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPMAXAREAS: đã hủy.");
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
            // A negative stored limit becomes 100 here, before the flag and the message, so
            // FormatRecorded prints the value that is now stored.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.HpmaxareasLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunHpmaxareas(CommandContext ctx)
        {
            return RunHpmaxareas(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunHpmaxareas(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("HPMAXAREAS: giới hạn số vùng hatch phải là số nguyên từ 0 đến 2147483647.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpmaxareasCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpmaxareasCount))
            {
                settings.HpmaxareasCount = DefaultCount;
            }
        }

        /// <summary>
        /// This only reads: a stored -1 is reported as 100 while still stored as -1. That lets
        /// Start show a default without changing the settings.
        /// </summary>
        public static int ResolveCount(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpmaxareasCount))
            {
                return DefaultCount;
            }

            return settings.HpmaxareasCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string t = input.Trim();
            // Text too large for an int, such as "3000000000", fails both culture attempts instead
            // of wrapping, so it never reaches the range check.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            int count = ResolveCount(settings);
            // Only the resolved count is shown, so the status never prints a negative stored
            // value.
            return $"HPMAXAREAS hiện tại: count={count}, lastRun={(settings.HpmaxareasLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return $"HPMAXAREAS = {ResolveCount(settings)}.";
        }
    }
}

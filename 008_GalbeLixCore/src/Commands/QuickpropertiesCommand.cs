/*
 * Lets the user view or set the quick properties setting kept in
 * DraftingSettings.QuickpropertiesCount, limited to 0 to 1 with a default of 1. Start prompts with
 * the resolved value, an empty entry reports the current state, and typed text must pass
 * TryParseCount before it is stored. Finish then normalises the settings, sets
 * QuickpropertiesLastRun, reports and redraws. The RunQuickproperties overloads take the same
 * range check and Finish path without the prompt. Only numeric input is accepted, so ON and OFF
 * are rejected.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// QUICKPROPERTIES — quick properties palette (0=off, 1=on). Stores
    /// <c>DraftingSettings.QuickpropertiesCount</c>; no palette UI.
    /// </summary>
    public sealed class QuickpropertiesCommand : CadCommandBase
    {
        /// <summary>
        /// The fallback is 1 rather than the range minimum, so an out-of-range stored value such as
        /// 4 resolves to 1, and EnsureDefaults writes 1 back.
        /// </summary>
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "QUICKPROPERTIES";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"QUICKPROPERTIES (thuộc tính nhanh 0-1) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) =>
            ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // Entries like "2" or "ON" fail TryParseCount; the message is shown and Continue keeps
            // the prompt open with the settings unchanged.
            if (!TryParseCount(t, out int count))
            {
                ctx.Msg("QUICKPROPERTIES: thuộc tính nhanh phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.QuickpropertiesCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("QUICKPROPERTIES: đã hủy.");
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
            ctx.Settings.QuickpropertiesLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-applies the resolved value, so a stored -1 becomes 1 in settings and the run is
        /// recorded.
        /// </summary>
        public static CommandResult RunQuickproperties(CommandContext ctx) =>
            RunQuickproperties(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunQuickproperties(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("QUICKPROPERTIES: thuộc tính nhanh phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.QuickpropertiesCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.QuickpropertiesCount))
                settings.QuickpropertiesCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.QuickpropertiesCount))
                return DefaultCount;
            return settings.QuickpropertiesCount;
        }

        public static bool TryParseCount(string? input, out int count)
        {
            // Blank input leaves count at 0 rather than DefaultCount, so callers rely on the false
            // return, not on this value.
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string t = input.Trim();
            // " 1 " trims to 1 and "01" parses to 1; the current-culture parse is a fallback after
            // the invariant one fails.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
                !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        /// <summary>
        /// Both ends are inclusive, so only 0 and 1 pass.
        /// </summary>
        public static bool IsValidCount(int count) =>
            count is >= MinCount and <= MaxCount;

        /// <summary>
        /// Reads through ResolveCount, so an invalid stored value is displayed as 1 without being
        /// saved.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings) =>
            $"QUICKPROPERTIES hiện tại: count={ResolveCount(settings)}, " +
            $"lastRun={(settings.QuickpropertiesLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"QUICKPROPERTIES = {ResolveCount(settings)}.";
    }
}

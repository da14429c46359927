/*
 * Reads a 0 or 1 from the user, stores it in the settings' BdependencyhighlightCount, marks
 * BdependencyhighlightLastRun and redraws. Start shows the current value, falling back to the
 * default when the stored one is out of range. OnText either asks again on bad input or commits
 * through Finish, and empty input only reports the current state. The static helpers run the same
 * validation and commit path without prompting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// AutoCAD-like BDEPENDENCYHIGHLIGHT command. Stores whether dependency
    /// highlighting should be enabled (ON=1, OFF=0) on the current settings.
    /// </summary>
    public sealed class BdependencyhighlightCommand : CadCommandBase
    {
        /// <summary>
        /// Used whenever the stored value falls outside MinCount..MaxCount.
        /// </summary>
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "BDEPENDENCYHIGHLIGHT";

        public override void Start(CommandContext ctx)
        {
            // ResolveCount does not write back, so a stored 5 appears as <1> in the prompt but
            // stays 5 in settings until EnsureDefaults runs.
            int current = ResolveCount(ctx.Settings);
            Prompt = $"BDEPENDENCYHIGHLIGHT (làm nổi bật phụ thuộc 0=tắt 1=bật) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string raw = (text ?? "").Trim();
            if (string.IsNullOrEmpty(raw))
            {
                // Empty input completes the command through ReportCurrent without changing the
                // stored value.
                return OnEnter(ctx);
            }

            if (!TryParseCount(raw, out int count))
            {
                ctx.Msg("BDEPENDENCYHIGHLIGHT: làm nổi bật phụ thuộc phải là số nguyên từ 0 đến 1.");
                // Continue keeps the command open so the user can type another value.
                return CommandResult.Continue;
            }

            ctx.Settings.BdependencyhighlightCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("BDEPENDENCYHIGHLIGHT: đã hủy.");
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
            // Only Finish sets this flag, so ReportCurrent on empty input never marks a run.
            ctx.Settings.BdependencyhighlightLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunBdependencyhighlight(CommandContext ctx)
        {
            // An out-of-range stored value resolves to DefaultCount here, so this overload commits
            // 1 rather than reporting an error.
            return RunBdependencyhighlight(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunBdependencyhighlight(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("BDEPENDENCYHIGHLIGHT: làm nổi bật phụ thuộc phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.BdependencyhighlightCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Unlike ResolveCount, this repairs the stored value in place.
            if (!IsValidCount(settings.BdependencyhighlightCount))
            {
                settings.BdependencyhighlightCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.BdependencyhighlightCount))
            {
                return DefaultCount;
            }

            return settings.BdependencyhighlightCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            // Gives the out parameter a value on the whitespace path before any parse runs.
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string raw = input.Trim();
            // Invariant culture is tried before current culture; "2" parses but then fails the
            // range check, returning false with count left at 2.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            // Both bounds are inclusive, so only 0 and 1 pass.
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            return $"BDEPENDENCYHIGHLIGHT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BdependencyhighlightLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"BDEPENDENCYHIGHLIGHT = {ResolveCount(settings)}.";
        }
    }
}

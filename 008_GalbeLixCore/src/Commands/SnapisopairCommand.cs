/*
 * Chooses the isometric plane, 0 = Left, 1 = Top, 2 = Right, stored as SnapisopairCount in the
 * shared settings. TryParseCount reads text input as a plane name or an integer. SetSnapisopair
 * then validates and writes it and calls Finish, which marks SnapisopairLastRun and redraws. Enter
 * or blank text only reports the status. ResolveCount clamps a stored value for display without
 * writing it, while EnsureDefaults, run before each report or finish, overwrites an out-of-range
 * value with DefaultCount.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class SnapisopairCommand : CadCommandBase
    {
        /// <summary>
        /// Valid range is 0..2 inclusive; anything else resolves to DefaultCount, which is Left.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 2;

        public override string Name => "SNAPISOPAIR";

        public override void Start(CommandContext ctx)
        {
            // The prompt default comes from ResolveCount, so a stored 9 shows as <0>.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"SNAPISOPAIR (0=Left, 1=Top, 2=Right) <{current}>:";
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

            // Failure covers both text that does not parse and integers outside 0..2, e.g. "3".
            if (!TryParseCount(input, out var count))
            {
                ctx.Msg("SNAPISOPAIR: dùng 0 (Left), 1 (Top), hoặc 2 (Right).");
                return CommandResult.Continue;
            }

            return SetSnapisopair(count, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("SNAPISOPAIR: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // May write settings: an out-of-range stored value is replaced by 0 before the status
            // line is built.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.SnapisopairLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Validates again because it is public and may receive counts that did not come from
        /// TryParseCount.
        /// </summary>
        public static CommandResult SetSnapisopair(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("SNAPISOPAIR: dùng 0 (Left), 1 (Top), hoặc 2 (Right).");
                return CommandResult.Continue;
            }

            ctx.Settings.SnapisopairCount = count;
            return Finish(ctx);
        }

        public static CommandResult RunSnapisopair(CommandContext ctx)
            => RunSnapisopair(ResolveCount(ctx.Settings), ctx);

        /// <summary>
        /// Same steps as SetSnapisopair. The overload without a count re-applies the resolved
        /// current value, which refreshes LastRun and the recorded message.
        /// </summary>
        public static CommandResult RunSnapisopair(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("SNAPISOPAIR: dùng 0 (Left), 1 (Top), hoặc 2 (Right).");
                return CommandResult.Continue;
            }

            ctx.Settings.SnapisopairCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.SnapisopairCount))
                settings.SnapisopairCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.SnapisopairCount))
                return DefaultCount;
            return settings.SnapisopairCount;
        }

        public static bool TryParseCount(string? input, out int count)
        {
            count = DefaultCount;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var text = input.Trim();
            // Names are tried before numbers, so "t" or "TOP" gives 1 without reaching
            // int.TryParse.
            if (TryParsePlaneName(text, out count))
                return true;

            // The invariant culture is tried first, then the current culture. A parsed number
            // outside 0..2 returns false but leaves count holding it.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool TryParsePlaneName(string? input, out int count)
        {
            count = DefaultCount;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var text = input.Trim();
            // Each plane has a one-letter and a full name, compared case-insensitively; other
            // text, such as "Lft", returns false with count 0.
            if (text.Equals("L", StringComparison.OrdinalIgnoreCase)
                || text.Equals("Left", StringComparison.OrdinalIgnoreCase))
            {
                count = 0;
                return true;
            }

            if (text.Equals("T", StringComparison.OrdinalIgnoreCase)
                || text.Equals("Top", StringComparison.OrdinalIgnoreCase))
            {
                count = 1;
                return true;
            }

            if (text.Equals("R", StringComparison.OrdinalIgnoreCase)
                || text.Equals("Right", StringComparison.OrdinalIgnoreCase))
            {
                count = 2;
                return true;
            }

            return false;
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        /// <summary>
        /// Values outside 0..2 fall back to the plain number. FormatStatus passes only resolved
        /// values, so there it always gets a name.
        /// </summary>
        public static string CountToLabel(int count)
            => count switch
            {
                0 => "Left",
                1 => "Top",
                2 => "Right",
                _ => count.ToString(CultureInfo.InvariantCulture),
            };

        public static string FormatCount(int count)
            => count switch
            {
                0 => "0 (Left)",
                1 => "1 (Top)",
                2 => "2 (Right)",
                _ => count.ToString(CultureInfo.InvariantCulture),
            };

        /// <summary>
        /// Example: a stored 2 with LastRun false gives "count=2 (Right), lastRun=false".
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"SNAPISOPAIR hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.SnapisopairLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"SNAPISOPAIR = {FormatCount(ResolveCount(settings))}.";
    }
}

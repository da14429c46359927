/*
 * Shows or changes TRACKPATH, stored in DraftingSettings.TrackpathCount as one of the whole
 * numbers 0, 1 or 2, with 1 as the fallback. The prompt labels each of those values. Accepted text
 * is stored and passed to Finish, which sets TrackpathLastRun, echoes the value and redraws.
 * RunTrackpath lets code set the value without the prompt and shares the same validation message
 * and Finish. Stored values are repaired to 1 only through EnsureDefaults; ResolveCount, used by
 * the prompt and both messages, merely shows 1 in their place.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>TRACKPATH: trackpath đường theo dõi = 1.</summary>
    public sealed class TrackpathCommand : CadCommandBase
    {
        public override string Name => "TRACKPATH";
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 2;

        public override void Start(CommandContext ctx)
        {
            // A stored 5 appears as <1> here while the setting itself still holds 5.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"TRACKPATH (đường theo dõi 0=cả hai toàn màn hình 1=polar toàn màn hình " +
                     $"2=osnap toàn màn hình) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var raw = (text ?? "").Trim();
            // Null text is treated as empty, so it also falls through to reporting the current
            // value.
            if (raw.Length == 0) return OnEnter(ctx);
            if (!TryParseCount(raw, out var count))
            {
                ctx.Msg("TRACKPATH: đường theo dõi phải là số nguyên từ 0 đến 2.");
                // The invalid value is dropped and the command keeps waiting for input.
                return CommandResult.Continue;
            }

            ctx.Settings.TrackpathCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TRACKPATH: đã hủy.");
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
            // Set only on a successful store; reporting via Enter leaves it unchanged.
            ctx.Settings.TrackpathLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunTrackpath(CommandContext ctx)
            => RunTrackpath(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunTrackpath(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("TRACKPATH: đường theo dõi phải là số nguyên từ 0 đến 2.");
                return CommandResult.Continue;
            }

            ctx.Settings.TrackpathCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.TrackpathCount))
                settings.TrackpathCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.TrackpathCount)
                ? settings.TrackpathCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var raw = input.Trim();
            // A leading sign is allowed, so "+2" is accepted as 2, while "2.0" fails in both
            // cultures.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        /// <summary>
        /// 0 and 2 pass; 3 fails.
        /// </summary>
        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
        {
            return $"TRACKPATH hiện tại: count={ResolveCount(settings)}, " +
                   $"lastRun={(settings.TrackpathLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
            => $"TRACKPATH = {ResolveCount(settings)}.";
    }
}

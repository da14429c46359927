/*
 * Reads and stores a maximum cache-file count in the drafting settings, accepting whole numbers
 * from 0 to 32767 and falling back to 256 when the stored value is out of range. Typed text goes
 * through TryParseCount and the range check, is written to settings, then passed to Finish, which
 * sets the last-run flag, prints the value and redraws. Empty input only reports the current
 * value; bad input keeps the command waiting for another entry.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// CACHEMAXFILES: persist the maximum number of cache files in the drafting settings.
    /// </summary>
    public sealed class CachemaxfilesCommand : CadCommandBase
    {
        public const int DefaultCount = 256;
        public const int MinCount = 0;
        public const int MaxCount = 32767;

        public override string Name => "CACHEMAXFILES";

        public override void Start(CommandContext ctx)
        {
            // The default in the prompt comes from ResolveCount, so a stored -1 shows as <256>
            // without changing settings.
            int count = ResolveCount(ctx.Settings);
            Prompt = $"CACHEMAXFILES (số file cache 0-{MaxCount}) <{count}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string value = (text ?? "").Trim();
            if (string.IsNullOrEmpty(value))
                return OnEnter(ctx);

            if (!TryParseCount(value, out int count))
            {
                ctx.Msg($"CACHEMAXFILES: số file cache phải là số nguyên từ {MinCount} đến {MaxCount}.");
                // Continue keeps the command active so the user can type again instead of ending
                // it.
                return CommandResult.Continue;
            }

            ctx.Settings.CachemaxfilesCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CACHEMAXFILES: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // A stored count that is out of range is written back as 256 here, so merely reporting
            // can change settings.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            // After a valid count has just been stored this does nothing; it repairs counts set
            // out of range elsewhere.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.CachemaxfilesLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunCachemaxfiles(CommandContext ctx)
        {
            // Storing the resolved count turns an out-of-range value into 256 and sets the
            // last-run flag.
            return RunCachemaxfiles(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunCachemaxfiles(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg($"CACHEMAXFILES: số file cache phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.CachemaxfilesCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.CachemaxfilesCount))
                settings.CachemaxfilesCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.CachemaxfilesCount)
                ? settings.CachemaxfilesCount
                : DefaultCount;
        }

        public static bool TryParseCount(string? input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            string value = input.Trim();
            // Current culture is tried only when the invariant parse fails; NumberStyles.Integer
            // allows surrounding spaces and a sign but no thousands separators.
            if ((!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
                 !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out count)))
                return false;

            // A number that parses can still fail here, e.g. "-5" or "40000", and count keeps that
            // parsed value.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            // An invalid stored count prints as 256 but is not repaired in settings.
            return $"CACHEMAXFILES hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CachemaxfilesLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"CACHEMAXFILES = {ResolveCount(settings)}.";
        }
    }
}

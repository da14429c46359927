/*
 * Reads and stores OsnapzCount, an integer limited to 0 or 1, through the command prompt or the
 * static RunOsnapz overloads. Typed text is trimmed and checked by TryParseCount; a valid value is
 * written to settings and passed to Finish, which sets OsnapzLastRun and prints the recorded
 * value. An empty reply or Enter goes through ReportCurrent, which only repairs an out-of-range
 * stored value and prints the status. Every displayed count comes from ResolveCount, so an invalid
 * stored value is shown as 0.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <para><b>OSNAPZ</b> — quản lý giá trị điều khiển bắt điểm theo cao độ Z trong Core.</para>
    /// </summary>
    public sealed class OsnapzCommand : CadCommandBase
    {
        /// <summary>
        /// IsValidCount, the prompt and the error text all read these bounds, so changing MaxCount
        /// changes what every path accepts.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "OSNAPZ";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"OSNAPZ (osnap theo cao độ Z {MinCount}-{MaxCount}) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = (text ?? "").Trim();
            // Blank or null text behaves exactly like Enter: nothing is written and the command
            // completes with a status report.
            if (input.Length == 0) return OnEnter(ctx);

            // On a rejected value such as "2" or "abc" the setting is left untouched and Continue
            // is returned instead of Completed.
            if (!TryParseCount(input, out int count))
            {
                ctx.Msg($"OSNAPZ: osnap theo cao độ Z phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.OsnapzCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("OSNAPZ: đã hủy.");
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
            // OsnapzLastRun is set on each successful store, whichever entry point made it.
            ctx.Settings.OsnapzLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunOsnapz(CommandContext ctx)
        {
            // ResolveCount always yields a valid value, so this overload re-stores the current or
            // default count and never takes the error branch.
            return RunOsnapz(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunOsnapz(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg($"OSNAPZ: osnap theo cao độ Z phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.OsnapzCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.OsnapzCount))
                settings.OsnapzCount = DefaultCount;
        }

        /// <summary>
        /// Unlike EnsureDefaults, this reads without writing back; for example, a stored 5 yields 0
        /// while settings still hold 5.
        /// </summary>
        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.OsnapzCount))
                return DefaultCount;

            return settings.OsnapzCount;
        }

        public static bool TryParseCount(string? input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            var text = input.Trim();
            // Invariant culture is tried first and the current culture only as a fallback.
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "-1"
            // parses, is then rejected by the range check, and count is left at -1 with a false
            // result.
            if (!int.TryParse(text, NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count) &&
                !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
            => $"OSNAPZ hiện tại: count={ResolveCount(settings)}, lastRun={(settings.OsnapzLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"OSNAPZ = {ResolveCount(settings)}.";
    }
}

/*
 * Manages OsoptionsCount, an osnap option bit mask held as an integer from 0 to 15, through the
 * command prompt or the static RunOsoptions overloads. Valid input is written to settings and
 * handed to Finish, which sets OsoptionsLastRun, prints the recorded value and requests a redraw;
 * invalid input only produces a message. Reads go through ResolveCount, which substitutes
 * DefaultCount for out-of-range stored values without modifying them.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <para><b>OSOPTIONS</b> — quản lý tuỳ chọn osnap (bit mask) trong Core.</para>
    /// </summary>
    public sealed class OsoptionsCommand : CadCommandBase
    {
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        /// <summary>
        /// The range 0–15 covers every combination of the low four bits; 16 and above are rejected.
        /// </summary>
        public const int MaxCount = 15;

        public override string Name => "OSOPTIONS";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"OSOPTIONS (tuỳ chọn osnap {MinCount}-{MaxCount}) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null is mapped to empty before trimming, so a null reply behaves like Enter.
            string input = (text ?? "").Trim();
            if (input.Length == 0) return OnEnter(ctx);

            if (!TryParseCount(input, out int count))
            {
                // For example, input "16" parses but fails IsValidCount, so the stored mask is
                // unchanged and Continue is returned.
                ctx.Msg($"OSOPTIONS: tuỳ chọn osnap phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.OsoptionsCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("OSOPTIONS: đã hủy.");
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
            // Repairs an invalid stored value to 0 before LastRun is set, so settings are in range
            // after any completed run.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.OsoptionsLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            // A redraw is requested only after a value was stored, not when ReportCurrent merely
            // reports.
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunOsoptions(CommandContext ctx)
        {
            return RunOsoptions(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunOsoptions(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg($"OSOPTIONS: tuỳ chọn osnap phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.OsoptionsCount = count;
            return Finish(ctx);
        }

        /// <summary>
        /// This is the mutating counterpart of ResolveCount; ReportCurrent and Finish call it so
        /// that an out-of-range value such as 20 is overwritten with 0.
        /// </summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.OsoptionsCount))
                settings.OsoptionsCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.OsoptionsCount))
                return DefaultCount;

            return settings.OsoptionsCount;
        }

        public static bool TryParseCount(string? input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            var text = input.Trim();
            // Both culture attempts accept a sign, so "+3" yields 3. If both attempts fail, the
            // method returns false with count left at 0.
            if (!int.TryParse(text, NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count) &&
                !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
            => $"OSOPTIONS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.OsoptionsLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"OSOPTIONS = {ResolveCount(settings)}.";
    }
}

/*
 * Keeps the hatch plot style setting, an integer limited to 0 or 1, in
 * DraftingSettings.HpplotstyleCount. OnText and the integer RunHpplotstyle overload validate the
 * value. On failure they print the allowed range and return Continue so the user can retype.
 * Success passes through Finish, which normalises the setting, sets HpplotstyleLastRun, prints the
 * stored value and triggers a redraw. ResolveCount is the read path: it substitutes 0 for a bad
 * stored value without modifying settings, whereas EnsureDefaults writes that substitution back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class HpplotstyleCommand : CadCommandBase
    {
        /// <summary>
        /// Fallback for a stored value outside MinCount..MaxCount; it equals MinCount.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "HPPLOTSTYLE";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            // The bounds come from the constants, so changing MaxCount updates the prompt and the
            // error text together.
            Prompt = $"HPPLOTSTYLE (hatch plot style {MinCount}-{MaxCount}) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            // A blank reply reports the current style and completes without changing it.
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            if (!TryParseCount(t, out int count))
            {
                ctx.Msg($"HPPLOTSTYLE: hatch plot style phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            // The value was range-checked by TryParseCount, so it can be stored directly.
            ctx.Settings.HpplotstyleCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPPLOTSTYLE: đã hủy.");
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
            // Repairing before formatting keeps the printed value equal to what is stored.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.HpplotstyleLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunHpplotstyle(CommandContext ctx)
        {
            // Re-applies the current resolved value without new input, resetting an out-of-range
            // stored value to 0.
            int current = ResolveCount(ctx.Settings);
            return RunHpplotstyle(current, ctx);
        }

        public static CommandResult RunHpplotstyle(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg($"HPPLOTSTYLE: hatch plot style phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpplotstyleCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpplotstyleCount))
                settings.HpplotstyleCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpplotstyleCount))
                return DefaultCount;
            return settings.HpplotstyleCount;
        }

        /// <summary>Parses integer hatch plot style count.</summary>
        /// <param name="input">Thuộc tính nhập.</param>
        /// <param name="count">Số nguyên.</param>
        /// <returns>Kết quả xử lý.</returns>
        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string raw = input.Trim();
            // Input is trimmed first. A number such as "2" parses but is then rejected by the
            // range check, which returns false with count set to 2.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        /// <summary>
        /// Both values are read without repair, so a corrupt count displays as 0 while the stored
        /// field keeps its bad value.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"HPPLOTSTYLE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.HpplotstyleLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"HPPLOTSTYLE = {ResolveCount(settings)}.";
    }
}

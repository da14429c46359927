/*
 * Stores the hatch pick mode, an integer 0 or 1, in DraftingSettings.HppickmodeCount. Typed text
 * is parsed by TryParseCount, and the static RunHppickmode overloads take a value directly.
 * Invalid input gets a message with the allowed range and a Continue result, so the prompt stays
 * open. Accepted values go through Finish, which repairs the setting, sets HppickmodeLastRun,
 * prints the recorded value and requests a redraw. ResolveCount reads the setting with a fallback
 * to 0 and does not write it back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class HppickmodeCommand : CadCommandBase
    {
        /// <summary>
        /// 0 is both the lower bound and the fallback for any stored value outside 0..1.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "HPPICKMODE";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"HPPICKMODE (chế độ pick hatch {MinCount}–{MaxCount}) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            // Empty or whitespace-only text behaves like Enter, so the current mode is reported
            // and kept.
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            if (!TryParseCount(t, out int count))
            {
                ctx.Msg($"HPPICKMODE: chế độ pick hatch phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            // TryParseCount has already range-checked the value, so it is stored directly.
            ctx.Settings.HppickmodeCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPPICKMODE: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // EnsureDefaults runs first, so a corrupt stored mode is reset to 0 before it is
            // printed.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.HppickmodeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunHppickmode(CommandContext ctx)
        {
            // Re-applies the resolved current mode, which repairs an invalid stored value and
            // marks the command as run.
            int current = ResolveCount(ctx.Settings);
            return RunHppickmode(current, ctx);
        }

        public static CommandResult RunHppickmode(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg($"HPPICKMODE: chế độ pick hatch phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.HppickmodeCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.HppickmodeCount))
                settings.HppickmodeCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.HppickmodeCount))
                return DefaultCount;
            return settings.HppickmodeCount;
        }

        /// <summary>Parses integer mode count.</summary>
        /// <param name="input">Thuộc tính nhập.</param>
        /// <param name="count">Số nguyên.</param>
        /// <returns>Kết quả xử lý.</returns>
        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string raw = input.Trim();
            // Invariant culture is tried first, then the current culture. NumberStyles.Integer
            // permits a leading sign, so "+1" is accepted, while "-1" parses but fails the range
            // check.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            // A parsed out-of-range number returns false, but count keeps that number, so callers
            // must rely on the return value.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        /// <summary>
        /// Uses ResolveCount, so an out-of-range stored value is displayed as 0.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"HPPICKMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.HppickmodeLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"HPPICKMODE = {ResolveCount(settings)} (HATCH dùng).";
    }
}

/*
 * Turns hatch quick preview on or off by storing 0 or 1 in DraftingSettings.HpquickpreviewEnabled.
 * Input may be ON or OFF in any case, or an integer that must equal 0 or 1. Anything else prints a
 * usage message and returns Continue, leaving the setting unchanged. Accepted values flow through
 * Finish, which normalises the setting, sets HpquickpreviewLastRun, prints the value and requests
 * a redraw. The fallback for an invalid stored value is 1 (on), both in ResolveEnabled, which only
 * reads, and in EnsureDefaults, which writes it back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class HpquickpreviewCommand : CadCommandBase
    {
        /// <summary>
        /// Preview is on by default, so any stored value other than 0 or 1 is read as 1.
        /// </summary>
        public const int DefaultEnabled = 1;

        public override string Name => "HPQUICKPREVIEW";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveEnabled(ctx.Settings);
            Prompt = $"HPQUICKPREVIEW (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // If either check fails, the setting is left untouched and the command stays open for
            // another try.
            if (!TryParseInput(t, out int enabled) || !IsValidEnabled(enabled))
            {
                ctx.Msg("HPQUICKPREVIEW: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpquickpreviewEnabled = enabled;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPQUICKPREVIEW: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // A bad stored flag can be rewritten to 1 before it is printed.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.HpquickpreviewLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunHpquickpreview(CommandContext ctx)
        {
            // Re-applies the current resolved flag, which repairs an invalid stored value and
            // marks the command as run.
            int current = ResolveEnabled(ctx.Settings);
            return RunHpquickpreview(current, ctx);
        }

        public static CommandResult RunHpquickpreview(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("HPQUICKPREVIEW: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpquickpreviewEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.HpquickpreviewEnabled))
                settings.HpquickpreviewEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.HpquickpreviewEnabled))
                return DefaultEnabled;
            return settings.HpquickpreviewEnabled;
        }

        /// <summary>Parses flag-style enabled input.</summary>
        /// <param name="input">Thuộc tính nhập.</param>
        /// <param name="enabled">Bật tính năng.</param>
        /// <returns>Kết quả xử lý.</returns>
        public static bool TryParseInput(string input, out int enabled)
        {
            enabled = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string raw = input.Trim();
            // An exact "1" or "0" and case-insensitive ON/OFF are matched before any numeric
            // parsing.
            if (raw.Equals("ON", StringComparison.OrdinalIgnoreCase) || raw == "1")
            {
                enabled = 1;
                return true;
            }

            if (raw.Equals("OFF", StringComparison.OrdinalIgnoreCase) || raw == "0")
            {
                enabled = 0;
                return true;
            }

            // Remaining text such as "+1" or "01" still parses to 0 or 1 and is accepted. "2"
            // parses but fails the final check, which returns false with enabled set to 2.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
                return false;

            return IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled)
            => enabled == 0 || enabled == 1;

        /// <summary>
        /// Pairs the flag with a word; for example, 1 gives "1 (on)", and other values are shown as
        /// the bare number.
        /// </summary>
        public static string FormatEnabled(int enabled)
            => enabled switch
            {
                0 => "0 (off)",
                1 => "1 (on)",
                _ => enabled.ToString(CultureInfo.InvariantCulture)
            };

        /// <summary>
        /// The on/off word is derived from ResolveEnabled, so an invalid stored value is displayed
        /// as 1 (on).
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"HPQUICKPREVIEW hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.HpquickpreviewLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"HPQUICKPREVIEW = {ResolveEnabled(settings)} (HATCH dùng).";
    }
}

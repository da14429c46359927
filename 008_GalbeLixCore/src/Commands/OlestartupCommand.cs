/*
 * Keeps the OLE startup switch as 0 or 1, with 0 as the fallback, and a flag set each time a value
 * is recorded. OnText accepts ON, OFF, 0 or 1 through TryParseInput and hands the value to Finish.
 * Blank input or Enter goes to ReportCurrent, which reports without touching the flag.
 * ResolveEnabled reads the stored value and falls back to 0 without writing, while EnsureDefaults
 * repairs the stored value in place.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Mô phỏng <c>OLESTARTUP</c> (0 tắt | 1 bật, có thể gõ ON/OFF).
    /// Lưu giá trị vào <c>DraftingSettings.OlestartupEnabled</c> (mặc định 0) và đánh dấu <c>OlestartupLastRun</c>.
    /// </summary>
    public sealed class OlestartupCommand : CadCommandBase
    {
        public const int DefaultEnabled = 0;

        public override string Name => "OLESTARTUP";

        public override void Start(CommandContext ctx)
        {
            // The default shown in the prompt comes from ResolveEnabled, so an out-of-range stored
            // value appears as <0>.
            int enabled = ResolveEnabled(ctx.Settings);
            Prompt = $"OLESTARTUP (0=off, 1=on, ON/OFF) <{enabled}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var input = (text ?? "").Trim();
            if (string.IsNullOrEmpty(input))
                return OnEnter(ctx);

            // Together these conditions reject anything other than 0 or 1. Such input gets the
            // usage message and the setting is left unchanged.
            if (!TryParseInput(input, out var v) || !IsValidEnabled(v))
            {
                ctx.Msg("OLESTARTUP: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.OlestartupEnabled = v;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("OLESTARTUP: đã hủy.");
            base.OnCancel(ctx);
        }

        // ---- shared logic ----

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// EnsureDefaults runs first, so a bad stored value becomes 0 before the last-run flag is
        /// set and the value is printed.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.OlestartupLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunOlestartup(CommandContext ctx)
            => RunOlestartup(ResolveEnabled(ctx.Settings), ctx);

        /// <summary>
        /// Validates before writing, so a value like 2 leaves both the setting and the last-run
        /// flag untouched and returns Continue.
        /// </summary>
        public static CommandResult RunOlestartup(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("OLESTARTUP: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }
            ctx.Settings.OlestartupEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.OlestartupEnabled))
                settings.OlestartupEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.OlestartupEnabled))
                return DefaultEnabled;
            return settings.OlestartupEnabled;
        }

        /// <summary>
        /// Word forms ignore case, and an exact "1" or "0" is matched directly. Other text falls
        /// back to integer parsing, so "01" or "+1" gives 1, while "2" parses but returns false.
        /// </summary>
        public static bool TryParseInput(string input, out int enabled)
        {
            enabled = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var s = input.Trim();
            if (s.Equals("ON", StringComparison.OrdinalIgnoreCase) || s == "1")
            {
                enabled = 1;
                return true;
            }
            if (s.Equals("OFF", StringComparison.OrdinalIgnoreCase) || s == "0")
            {
                enabled = 0;
                return true;
            }
            if ((!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled)))
                return false;
            return IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

        public static string FormatEnabled(int enabled) => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// The number and the on/off word both come from ResolveEnabled, so a stored 5 prints as
        /// enabled=0 (off).
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"OLESTARTUP hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.OlestartupLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"OLESTARTUP = {ResolveEnabled(settings)}.";
    }
}

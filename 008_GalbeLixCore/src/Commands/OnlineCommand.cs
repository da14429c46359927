/*
 * Keeps the online switch as 0 or 1, defaulting to 0, together with a flag that Finish sets
 * whenever a value is recorded. Typed text is parsed by TryParseInput, which takes ON/OFF in any
 * case or an integer. A valid value is stored and passed to Finish, and blank input or Enter only
 * reports. ResolveEnabled gives a read-only fallback, while EnsureDefaults writes the fallback
 * into the settings, so an invalid stored value reads as 0 and is replaced by 0 on the next report
 * or finish.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Mô phỏng <c>ONLINE</c> (0 tắt | 1 bật, có thể gõ ON/OFF).
    /// Lưu giá trị vào <c>DraftingSettings.OnlineEnabled</c> (mặc định 0) và đánh dấu <c>OnlineLastRun</c>.
    /// </summary>
    public sealed class OnlineCommand : CadCommandBase
    {
        public const int DefaultEnabled = 0;

        public override string Name => "ONLINE";

        public override void Start(CommandContext ctx)
        {
            // An invalid stored value shows up in the prompt as <0> because ResolveEnabled does
            // not trust it.
            int enabled = ResolveEnabled(ctx.Settings);
            Prompt = $"ONLINE (0=off, 1=on, ON/OFF) <{enabled}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null text is treated as empty and leads to a plain report instead of an error.
            var input = (text ?? "").Trim();
            if (string.IsNullOrEmpty(input))
                return OnEnter(ctx);

            // Any input other than ON, OFF or an integer equal to 0 or 1 gets the usage message,
            // and nothing is stored.
            if (!TryParseInput(input, out var v) || !IsValidEnabled(v))
            {
                ctx.Msg("ONLINE: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.OnlineEnabled = v;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("ONLINE: đã hủy.");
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
        /// Sets OnlineLastRun after repairing the stored value. The recorded message and a later
        /// status line therefore show the same number.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.OnlineLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-records the current value, falling back to 0, and marks the last-run flag.
        /// </summary>
        public static CommandResult RunOnline(CommandContext ctx)
            => RunOnline(ResolveEnabled(ctx.Settings), ctx);

        /// <summary>
        /// A value outside 0 and 1 returns Continue before anything is written.
        /// </summary>
        public static CommandResult RunOnline(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("ONLINE: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }
            ctx.Settings.OnlineEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.OnlineEnabled))
                settings.OnlineEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.OnlineEnabled))
                return DefaultEnabled;
            return settings.OnlineEnabled;
        }

        /// <summary>
        /// Trims again, so it can be called directly with padded text. For example, " off " gives
        /// 0, "+0" parses to 0, and "-1" parses but fails IsValidEnabled.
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
        /// The status line reads the value through ResolveEnabled, while lastRun shows the raw
        /// flag.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"ONLINE hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.OnlineLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"ONLINE = {ResolveEnabled(settings)}.";
    }
}

/*
 * Toggles the WHIPARC flag, an int that may only be 0 (off, the default) or 1 (on), kept in
 * ctx.Settings.WhiparcEnabled. Start prompts with the stored value, reading an invalid one as 0.
 * Blank input only reports. ON, OFF or a number that parses to 0 or 1 is stored, and Finish sets
 * WhiparcLastRun, prints the value and redraws; other input prints the allowed forms and keeps the
 * command waiting. RunWhiparc does the same from code with an int.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands
{
    /// <summary>Bật/tắt vẽ cung tròn bằng WHIP (WHIPARC).</summary>
    public sealed class WhiparcCommand : CadCommandBase
    {
        public override string Name => "WHIPARC";

        /// <summary>0=off, 1=on.</summary>
        public const int DefaultEnabled = 0;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveEnabled(ctx.Settings);
            Prompt = $"WHIPARC (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);
            // Either failure leads to the same message; nothing is stored, and the command stays
            // open.
            if (!TryParseInput(t, out var v) || !IsValidEnabled(v))
            {
                ctx.Msg("WHIPARC: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.WhiparcEnabled = v;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("WHIPARC: đã hủy.");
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
            ctx.Settings.WhiparcLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-applies the resolved value, so a stored 2 becomes 0 and the run is recorded.
        /// </summary>
        public static CommandResult RunWhiparc(CommandContext ctx) =>
            RunWhiparc(ResolveEnabled(ctx.Settings), ctx);

        public static CommandResult RunWhiparc(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("WHIPARC: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }
            ctx.Settings.WhiparcEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.WhiparcEnabled))
                settings.WhiparcEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.WhiparcEnabled))
                return DefaultEnabled;
            return settings.WhiparcEnabled;
        }

        public static bool TryParseInput(string input, out int enabled)
        {
            // enabled starts at 0, so a blank input returns false with enabled set to off.
            enabled = DefaultEnabled;
            if (string.IsNullOrWhiteSpace(input))
                return false;
            var t = input.Trim();
            // Words are matched case-insensitively, so "on" and "Off" both work. Unlike VTOPTIONS,
            // the single letters O and F are not accepted.
            if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1")
            {
                enabled = 1;
                return true;
            }
            if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0")
            {
                enabled = 0;
                return true;
            }
            // Fallback for other numeric forms: "+1" parses to 1 and passes, while "2" parses but
            // fails the range check and returns false with enabled 2.
            return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                    || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
                   && IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled) => enabled == 0 || enabled == 1;

        /// <summary>
        /// Gives 0 and 1 a readable label and prints any other value as plain invariant digits; for
        /// example, 3 gives "3".
        /// </summary>
        public static string FormatEnabled(int enabled) =>
            enabled switch
            {
                0 => "0 (off)",
                1 => "1 (on)",
                _ => enabled.ToString(CultureInfo.InvariantCulture),
            };

        /// <summary>
        /// Uses the resolved value, so a stored 5 is shown as enabled=0 (off).
        /// </summary>
        public static string FormatStatus(DraftingSettings settings) =>
            $"WHIPARC hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.WhiparcLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"WHIPARC = {ResolveEnabled(settings)}.";
    }
}

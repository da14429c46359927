/*
 * Handles the CASCADE on/off setting, stored as the integer 0 or 1 with 0 as the default. Input
 * accepts ON or OFF in any letter case, the digits 0 and 1, and other integer spellings that parse
 * to 0 or 1; anything else keeps the prompt open with an error. A valid value is written to the
 * settings, and then Finish repairs invalid storage, sets the last-run flag, reports and redraws.
 * Enter only repairs and reports. Start reads through ResolveEnabled, which substitutes the
 * default without writing it back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    public sealed class CascadeCommand : CadCommandBase
    {
        public const int DefaultEnabled = 0;

        public override string Name { get { return "CASCADE"; } }

        public override void Start(CommandContext ctx)
        {
            int current = ResolveEnabled(ctx.Settings);
            Prompt = "CASCADE (0=off, 1=on, ON/OFF) <" + current + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = (text ?? "").Trim();
            if (input.Length == 0)
            {
                return OnEnter(ctx);
            }

            int enabled;
            // Both the parse result and the 0/1 range are checked before anything is stored.
            if (!TryParseInput(input, out enabled) || !IsValidEnabled(enabled))
            {
                ctx.Msg("CASCADE: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.CascadeEnabled = enabled;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CASCADE: đã hủy.");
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
            // lastRun becomes true on the first successful set and stays true, as shown by
            // FormatStatus.
            ctx.Settings.CascadeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunCascade(CommandContext ctx)
        {
            // ResolveEnabled returns only 0 or 1, so this overload re-records the current state.
            return RunCascade(ResolveEnabled(ctx.Settings), ctx);
        }

        public static CommandResult RunCascade(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("CASCADE: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.CascadeEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.CascadeEnabled))
            {
                settings.CascadeEnabled = DefaultEnabled;
            }
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.CascadeEnabled))
            {
                return DefaultEnabled;
            }

            return settings.CascadeEnabled;
        }

        public static bool TryParseInput(string input, out int enabled)
        {
            enabled = DefaultEnabled;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string trimmed = input.Trim();
            // Keyword and exact-digit matches are tried before numeric parsing. Keywords ignore
            // case, so "on", "On" and "ON" all give 1.
            if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
            {
                enabled = 1;
                return true;
            }

            if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
            {
                enabled = 0;
                return true;
            }

            // Other numeric spellings reach here. For example, "+1" or "01" parse to 1 and are
            // accepted, while "2" parses but fails IsValidEnabled below.
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            {
                return false;
            }

            return IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled)
        {
            return enabled == 0 || enabled == 1;
        }

        public static string FormatEnabled(int enabled)
        {
            // Values other than 0 and 1 print as plain invariant-culture numbers with no on/off
            // label.
            switch (enabled)
            {
                case 0:
                    return "0 (off)";
                case 1:
                    return "1 (on)";
                default:
                    return enabled.ToString(CultureInfo.InvariantCulture);
            }
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            // Both uses go through ResolveEnabled, so an invalid stored value prints consistently
            // as "0 (off)".
            return "CASCADE hiện tại: enabled="
                + ResolveEnabled(settings)
                + " (" + (ResolveEnabled(settings) == 1 ? "on" : "off") + ")"
                + ", lastRun=" + (settings.CascadeLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "CASCADE = " + ResolveEnabled(settings) + ".";
        }
    }
}

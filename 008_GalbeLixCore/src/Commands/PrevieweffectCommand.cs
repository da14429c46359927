/*
 * Handles the PREVIEWEFFECT command, an on/off switch kept in DraftingSettings as the integer 0 or
 * 1. Typed text is trimmed and parsed by TryParseInput, and an accepted value is stored and handed
 * to Finish. Finish repairs any invalid stored value, sets the last-run flag, prints the result
 * and requests a redraw. An empty line or Enter only reports the state. ResolveEnabled reads the
 * setting and falls back to 0 for anything other than 0 or 1 without writing, while EnsureDefaults
 * writes that fallback into the settings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// PREVIEWEFFECT - stores <see cref="DraftingSettings.PrevieweffectEnabled"/> (0 off, 1 on; default 0).
    /// </summary>
    public sealed class PrevieweffectCommand : CadCommandBase
    {
        public const int DefaultEnabled = 0;

        public override string Name => "PREVIEWEFFECT";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveEnabled(ctx.Settings);
            Prompt = $"PREVIEWEFFECT (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return OnEnter(ctx);
            }

            // Any rejected input, such as "2" or "yes", prints the hint and leaves
            // PrevieweffectEnabled as it was.
            if (!TryParseInput(trimmed, out int enabled) || !IsValidEnabled(enabled))
            {
                ctx.Msg("PREVIEWEFFECT: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.PrevieweffectEnabled = enabled;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("PREVIEWEFFECT: đã hủy.");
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
            // Only Finish sets the last-run flag; reporting through Enter leaves it unchanged.
            ctx.Settings.PrevieweffectLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunPrevieweffect(CommandContext ctx)
        {
            // Re-applies the resolved value, so a stored 5 is rewritten as 0 and the last-run flag
            // is set. The error branch of the other overload cannot be reached from here.
            return RunPrevieweffect(ResolveEnabled(ctx.Settings), ctx);
        }

        public static CommandResult RunPrevieweffect(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("PREVIEWEFFECT: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.PrevieweffectEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.PrevieweffectEnabled))
            {
                settings.PrevieweffectEnabled = DefaultEnabled;
            }
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.PrevieweffectEnabled))
            {
                return DefaultEnabled;
            }

            return settings.PrevieweffectEnabled;
        }

        /// <summary>
        /// Parses 0/1, ON, or OFF from command-line style input.
        /// Empty input is not valid; use OnEnter to report the current value.
        /// </summary>
        public static bool TryParseInput(string input, out int enabled)
        {
            enabled = DefaultEnabled;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string trimmed = input.Trim();
            // Words are matched case-insensitively, so "on", "On" and "ON" all give 1, while the
            // digit shortcuts must match exactly.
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

            // Numeric forms the shortcuts miss still parse here, e.g. "+1" or "01" give 1 and
            // pass. "2" parses but fails the range check below, with enabled left at 2.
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
            // Only values outside 0 and 1 reach the default arm, which prints the bare number.
            return enabled switch
            {
                0 => "0 (off)",
                1 => "1 (on)",
                _ => enabled.ToString(CultureInfo.InvariantCulture),
            };
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            // The on/off word follows the resolved value, so a stored 7 prints enabled=0 (off).
            // lastRun is spelled out in lowercase rather than via bool.ToString.
            return $"PREVIEWEFFECT hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.PrevieweffectLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"PREVIEWEFFECT = {ResolveEnabled(settings)}.";
        }
    }
}

/*
 * Interactive on/off switch kept in VbamanEnabled as 0 or 1. The flow matches the other toggle
 * commands. Start prompts with the resolved value. Enter or blank text prints status. Typed text
 * is parsed into 0 or 1 and, on success, stored and handed to Finish, which sets VbamanLastRun,
 * reports the value and redraws. Reads go through ResolveEnabled, so a corrupt stored number shows
 * as DefaultEnabled until EnsureDefaults writes it back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>VBAMAN</c> — 0 off / 1 on; the choice is persisted in settings as 0 or 1.
    /// </summary>
    public sealed class VbamanCommand : CadCommandBase
    {
        public override string Name => "VBAMAN";
        public const int DefaultEnabled = 0;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveEnabled(ctx.Settings);
            Prompt = $"VBAMAN (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
                return OnEnter(ctx);

            // Words, digits and numeric forms all pass through TryParseInput; a failure returns
            // Continue and leaves VbamanEnabled and VbamanLastRun unchanged.
            if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
            {
                ctx.Msg("VBAMAN: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.VbamanEnabled = enabled;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("VBAMAN: đã hủy.");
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
            ctx.Settings.VbamanLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-applies the current resolved value through the validating overload; with a stored
        /// value of 3 this writes 0 and marks VbamanLastRun.
        /// </summary>
        public static CommandResult RunVbaman(CommandContext ctx) =>
            RunVbaman(ResolveEnabled(ctx.Settings), ctx);

        public static CommandResult RunVbaman(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("VBAMAN: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.VbamanEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Runs before every status or recorded message, so after a report the stored field
            // always holds 0 or 1.
            if (!IsValidEnabled(settings.VbamanEnabled))
                settings.VbamanEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            return IsValidEnabled(settings.VbamanEnabled) ? settings.VbamanEnabled : DefaultEnabled;
        }

        public static bool TryParseInput(string input, out int enabled)
        {
            enabled = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var trimmed = input.Trim();
            // "ON" in any letter case, or exactly "1", maps to 1; "OFF" or exactly "0" maps to 0.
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

            // Catches numeric spellings such as "+0" or "001". The invariant culture is tried
            // before the current one, and the range test makes "2" fail even though it parses.
            return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture,
                       out enabled)
                || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture,
                       out enabled))
                   && IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

        /// <summary>
        /// Example: 0 gives "0 (off)", 1 gives "1 (on)", and -4 gives "-4".
        /// </summary>
        public static string FormatEnabled(int enabled) => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

        public static string FormatStatus(DraftingSettings settings)
        {
            var enabled = ResolveEnabled(settings);
            // Uses the resolved value, so a stored 9 still prints enabled=0 (off).
            return $"VBAMAN hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.VbamanLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            // Echoes the resolved number with a fixed note; nothing here opens any window.
            return $"VBAMAN = {ResolveEnabled(settings)} (chưa mở VBA Manager UI).";
        }
    }
}

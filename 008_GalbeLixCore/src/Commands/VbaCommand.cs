/*
 * Interactive toggle that stores 0 or 1 in VbaEnabled. Start shows the resolved value in the
 * prompt. Blank input reports the status. Typed input is parsed by TryParseInput, which accepts
 * ON/OFF words or an integer; when the result is 0 or 1 it is stored and passed to Finish, which
 * sets VbaLastRun, prints the recorded value and redraws. Any stored value other than 0 or 1 is
 * read as DefaultEnabled and is overwritten by EnsureDefaults whenever a report or finish runs.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>VBA</c> — 0 off / 1 on; the choice is persisted in settings as 0 or 1.
    /// </summary>
    public sealed class VbaCommand : CadCommandBase
    {
        public override string Name => "VBA";
        public const int DefaultEnabled = 0;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveEnabled(ctx.Settings);
            Prompt = $"VBA (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
                return OnEnter(ctx);

            // TryParseInput returns true only for 0 or 1, so both checks reject the same inputs,
            // such as "2" or "yes"; a refusal leaves VbaEnabled unchanged.
            if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
            {
                ctx.Msg("VBA: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.VbaEnabled = enabled;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("VBA: đã hủy.");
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
            ctx.Settings.VbaLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// The parameterless overload stores the resolved value again, so an out-of-range stored
        /// value such as 5 becomes 0, and VbaLastRun is set.
        /// </summary>
        public static CommandResult RunVba(CommandContext ctx) => RunVba(ResolveEnabled(ctx.Settings), ctx);

        public static CommandResult RunVba(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("VBA: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.VbaEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Resets any out-of-range stored value, for example -1 or 2, to DefaultEnabled before
            // the status or recorded message is built.
            if (!IsValidEnabled(settings.VbaEnabled))
                settings.VbaEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            return IsValidEnabled(settings.VbaEnabled) ? settings.VbaEnabled : DefaultEnabled;
        }

        public static bool TryParseInput(string input, out int enabled)
        {
            enabled = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var trimmed = input.Trim();
            // Word matches ignore case, so "on", "On" and "ON" all give 1, while digit matches
            // compare exact strings.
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

            // Fallback for forms such as "+1" or "01" that the exact string checks miss. The
            // invariant culture is tried first, then the current culture. A parsed value outside
            // 0..1 makes the method return false, even though enabled then holds that value.
            return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture,
                       out enabled)
                || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture,
                       out enabled))
                   && IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

        /// <summary>
        /// Values other than 0 and 1 are printed as plain invariant-culture numbers, so 7 gives
        /// "7".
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
            // Example: VbaEnabled 1 with VbaLastRun true gives "VBA hiện tại: enabled=1 (on),
            // lastRun=true".
            return $"VBA hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.VbaLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            // Only builds the confirmation text from the resolved value; no other action is taken
            // here.
            return $"VBA = {ResolveEnabled(settings)} (chưa mở VBA IDE).";
        }
    }
}

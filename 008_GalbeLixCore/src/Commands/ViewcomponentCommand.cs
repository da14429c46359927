/*
 * Interactive on/off setting held in ViewcomponentEnabled as 0 or 1. Start prompts with the
 * resolved value. Blank input reports the status. Typed input is parsed from ON/OFF words or an
 * integer, and only 0 or 1 is stored before Finish sets ViewcomponentLastRun, prints the recorded
 * value and redraws. Every read passes through ResolveEnabled, and EnsureDefaults rewrites any
 * other stored number to DefaultEnabled during a report or finish.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>VIEWCOMPONENT</c> — persisted as 0 or 1; 0 means off, 1 means on.
    /// </summary>
    public sealed class ViewcomponentCommand : CadCommandBase
    {
        public override string Name => "VIEWCOMPONENT";
        public const int DefaultEnabled = 0;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveEnabled(ctx.Settings);
            Prompt = $"VIEWCOMPONENT (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
                return OnEnter(ctx);

            // A parse failure and an out-of-range value give the same message and Continue,
            // leaving the stored setting unchanged.
            if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
            {
                ctx.Msg("VIEWCOMPONENT: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.ViewcomponentEnabled = enabled;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("VIEWCOMPONENT: đã hủy.");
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
            ctx.Settings.ViewcomponentLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Stores the current resolved value again through the checked overload, so calling it
        /// marks ViewcomponentLastRun without changing a valid setting.
        /// </summary>
        public static CommandResult RunViewcomponent(CommandContext ctx) =>
            RunViewcomponent(ResolveEnabled(ctx.Settings), ctx);

        public static CommandResult RunViewcomponent(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("VIEWCOMPONENT: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.ViewcomponentEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Example: a stored 4 is reset to 0 here; a stored 1 is kept.
            if (!IsValidEnabled(settings.ViewcomponentEnabled))
                settings.ViewcomponentEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            return IsValidEnabled(settings.ViewcomponentEnabled) ? settings.ViewcomponentEnabled : DefaultEnabled;
        }

        public static bool TryParseInput(string input, out int enabled)
        {
            enabled = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var trimmed = input.Trim();
            // The text comparison ignores case, so "oN" counts as on; "1" must match exactly, and
            // other numeric forms fall through to the parse below.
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

            // Accepts forms such as "+1" or "00" by parsing with the invariant culture and then
            // the current culture; any parsed value other than 0 or 1 yields false.
            return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture,
                       out enabled)
                || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture,
                       out enabled))
                   && IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

        /// <summary>
        /// 0 and 1 get an off/on label; any other number is printed in invariant-culture digits
        /// only.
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
            // Example: ViewcomponentEnabled 0 with ViewcomponentLastRun false gives "VIEWCOMPONENT
            // hiện tại: enabled=0 (off), lastRun=false".
            return $"VIEWCOMPONENT hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.ViewcomponentLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            // Prints just the resolved number, for example "VIEWCOMPONENT = 1.", with no off/on
            // label.
            return $"VIEWCOMPONENT = {ResolveEnabled(settings)}.";
        }
    }
}

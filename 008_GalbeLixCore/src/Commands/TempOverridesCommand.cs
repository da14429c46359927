/*
 * Reads and sets the integer TempOverrides setting, which only accepts 0 or 1. Start prints the
 * current value. OnText parses ON/OFF or a number with TryParseInput, range-checks it with
 * IsValidTempOverrides, then stores it and redraws. Blank text keeps prompting, while Enter ends
 * the command without a change.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    // TEMPOVERRIDES — xử lý command TEMPOVERRIDES của GalbeLix.Core.
    public sealed class TempOverridesCommand : CadCommandBase
    {
        public override string Name { get { return "TEMPOVERRIDES"; } }

        public override void Start(CommandContext ctx)
        {
            int current = ctx.Settings.TempOverrides;
            Prompt = "TEMPOVERRIDES (0=off, 1=on, ON/OFF):";
            // Printed through FormatTempOverrides, so an out-of-range stored value such as 5 still
            // shows, as "5".
            ctx.Msg("TEMPOVERRIDES hiện tại: " + FormatTempOverrides(current));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string value = text.Trim();
            if (value.Length == 0)
            {
                // Blank input keeps the command open, unlike Enter, which completes.
                return CommandResult.Continue;
            }

            int tempOverrides;
            if (!TryParseInput(value, out tempOverrides))
            {
                ctx.Msg("TEMPOVERRIDES: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            // Parsing and range checking are separate steps: "2" parses to 2 and is rejected here
            // with its own message.
            if (!IsValidTempOverrides(tempOverrides))
            {
                ctx.Msg("TEMPOVERRIDES: giá trị phải là 0 hoặc 1.");
                return CommandResult.Continue;
            }

            // Only 0 or 1 reaches this point.
            ctx.Settings.TempOverrides = tempOverrides;
            ctx.Msg("TEMPOVERRIDES: " + FormatTempOverrides(tempOverrides));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Completes without touching the setting.
            return CommandResult.Completed;
        }

        public static bool TryParseInput(string input, out int tempOverrides)
        {
            tempOverrides = 0;
            if (input.Length == 0)
            {
                return false;
            }

            // The keywords are case-insensitive ("on", "Off"), while "1" and "0" must match
            // exactly before the general integer parse.
            if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
            {
                tempOverrides = 1;
                return true;
            }

            if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
            {
                tempOverrides = 0;
                return true;
            }

            // Catches other integer forms, e.g. "+1" parses to 1 here; the current culture is used
            // only if the invariant parse fails.
            if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out tempOverrides) ||
                int.TryParse(input, out tempOverrides))
            {
                return true;
            }

            return false;
        }

        public static bool IsValidTempOverrides(int tempOverrides)
        {
            return tempOverrides == 0 || tempOverrides == 1;
        }

        public static string FormatTempOverrides(int tempOverrides)
        {
            switch (tempOverrides)
            {
                case 0:
                    return "0 (off)";
                case 1:
                    return "1 (on)";
                default:
                    // Values outside 0 and 1 print as the bare number.
                    return tempOverrides.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}

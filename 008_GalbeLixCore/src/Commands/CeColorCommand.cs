/*
 * Sets the CeColor string from text that AciColor parses into a color index and then rewrites into
 * its canonical string form. Invalid text reports an error and keeps the prompt open. Blank text
 * also keeps the prompt, while Enter ends the command with no change.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands
{
    public sealed class CeColorCommand : CadCommandBase
    {
        public const string ByLayerName = "BYLAYER";
        public const string ByBlockName = "BYBLOCK";

        public override string Name { get { return "CECOLOR"; } }

        public override void Start(CommandContext ctx)
        {
            string cur = ctx.Settings.CeColor;
            Prompt = "CECOLOR [BYLAYER / BYBLOCK / ACI 1-255]:";
            ctx.Msg("CECOLOR hiện tại: " + FormatCeColor(cur));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = text.Trim();
            if (string.IsNullOrEmpty(input))
            {
                return CommandResult.Continue;
            }

            string canonical;
            string error;
            if (!TrySetCeColor(input, out canonical, out error))
            {
                // AciColor.TryParseCeColor may leave error null; in that case a generic message
                // naming the input is shown.
                ctx.Msg(error ?? "CECOLOR: không hợp lệ '" + input + "'. Dùng BYLAYER, BYBLOCK, hoặc ACI 1–255.");
                return CommandResult.Continue;
            }

            ctx.Settings.CeColor = canonical;
            ctx.Msg("CECOLOR: " + FormatCeColor(canonical));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return CommandResult.Completed;
        }

        public static string FormatCeColor(string ceColor)
        {
            return ceColor;
        }

        public static bool TrySetCeColor(string input, out string ceColor, out string error)
        {
            ceColor = input.Trim();
            error = null;
            if (string.IsNullOrEmpty(ceColor))
            {
                return false;
            }

            int aci;
            if (!AciColor.TryParseCeColor(ceColor, out aci, out error))
            {
                return false;
            }

            // The stored string is rebuilt from the parsed index rather than kept as typed, so
            // different spellings of one color are stored identically.
            ceColor = AciColor.ToCeColorString(aci);
            return true;
        }
    }
}

/*
 * Handles the PROJMODE command, which sets the ProjMode value in DraftingSettings to None, Ucs or
 * View. Text is trimmed, matched by TryParseInput and applied through SetProjMode, which stores
 * the mode, prints it and requests a redraw. Unrecognised text prints an error and keeps the
 * stored mode.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class ProjModeCommand : CadCommandBase
    {
        public override string Name => "PROJMODE";

        public override void Start(CommandContext ctx)
        {
            Prompt = "PROJMODE [NONE/UCS/VIEW] <UCS>:";
            ctx.Msg("PROJMODE hiện tại: " + FormatProjMode(ctx.Settings.ProjMode));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = text.Trim();
            if (trimmed.Length == 0)
            {
                // An empty line returns Continue without a message, unlike Enter, which completes
                // without changing the mode.
                return CommandResult.Continue;
            }

            if (!TryParseInput(trimmed, out ProjMode projMode))
            {
                ctx.Msg("PROJMODE: dùng NONE, UCS, VIEW, hoặc 0/1/2.");
                return CommandResult.Continue;
            }

            return SetProjMode(projMode, ctx);
        }

        public static CommandResult SetProjMode(ProjMode projMode, CommandContext ctx)
        {
            ctx.Settings.ProjMode = projMode;
            ctx.Msg("PROJMODE: " + FormatProjMode(projMode));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static bool TryParseInput(string input, out ProjMode projMode)
        {
            // Ucs is also the value left in projMode when parsing fails.
            projMode = ProjMode.Ucs;
            if (input.Length == 0)
            {
                return false;
            }

            // Names match case-insensitively but the digits must be exact, and no trimming happens
            // here, so " 1" from a direct caller fails.
            if (input.Equals("NONE", System.StringComparison.OrdinalIgnoreCase) || input == "0")
            {
                projMode = ProjMode.None;
                return true;
            }

            if (input.Equals("UCS", System.StringComparison.OrdinalIgnoreCase) || input == "1")
            {
                projMode = ProjMode.Ucs;
                return true;
            }

            if (input.Equals("VIEW", System.StringComparison.OrdinalIgnoreCase) || input == "2")
            {
                projMode = ProjMode.View;
                return true;
            }

            return false;
        }

        public static string FormatProjMode(ProjMode projMode)
        {
            // Any value other than None or Ucs, including an undefined enum value, is printed as
            // VIEW.
            return projMode switch
            {
                ProjMode.None => "NONE",
                ProjMode.Ucs => "UCS",
                _ => "VIEW"
            };
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return CommandResult.Completed;
        }
    }
}

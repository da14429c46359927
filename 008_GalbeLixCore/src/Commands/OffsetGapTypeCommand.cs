/*
 * Sets the offset gap type from typed input and stores the matching integer in the shared drafting
 * settings. It accepts EXTENDED, FILLETED or CHAMFERED in any letter case, or the digits 0, 1 and
 * 2. Start shows the current value. OnText trims the entry, parses it through TryParseInput and
 * hands the result to SetOffsetGapType, which writes it, reports it and redraws. The setter and
 * the parse and format helpers are public and static, so other code can use them without running
 * the command.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Mô phỏng <c>OffsetGapType</c> (0 Extended, 1 Filleted, 2 Chamfered). Giá trị này đã có
    /// trên <see cref="DraftingSettings.OffsetGapType"/>; lệnh OFFSETGAPTYPE ghi trực tiếp vào đó.
    /// </summary>
    public sealed class OffsetGapTypeCommand : CadCommandBase
    {
        public override string Name => "OFFSETGAPTYPE";

        public override void Start(CommandContext ctx)
        {
            Prompt = "OFFSETGAPTYPE [EXTENDED/FILLETED/CHAMFERED] <EXTENDED>:";
            ctx.Msg("OFFSETGAPTYPE hiện tại: " + FormatOffsetGapType(ctx.Settings.OffsetGapType));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var input = text.Trim();
            // An entry that is blank after trimming returns Continue with no message and leaves
            // the setting unchanged.
            if (input.Length == 0) return CommandResult.Continue;
            if (!TryParseInput(input, out var v))
            {
                ctx.Msg("OFFSETGAPTYPE: dùng EXTENDED, FILLETED, CHAMFERED, hoặc 0/1/2.");
                return CommandResult.Continue;
            }
            return SetOffsetGapType(v, ctx);
        }

        /// <summary>
        /// Stores the value as given without a range check. FormatOffsetGapType then prints any
        /// value other than 1 or 2 as EXTENDED.
        /// </summary>
        public static CommandResult SetOffsetGapType(int offsetGapType, CommandContext ctx)
        {
            ctx.Settings.OffsetGapType = offsetGapType;
            ctx.Msg("OFFSETGAPTYPE: " + FormatOffsetGapType(offsetGapType));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Word forms ignore case but digits must match exactly. "filleted" gives 1, while "01"
        /// gives false. OnText trims before calling, so " 1 " gives 1.
        /// </summary>
        public static bool TryParseInput(string input, out int offsetGapType)
        {
            offsetGapType = 0;
            if (input.Length == 0) return false;
            if (input.Equals("EXTENDED", StringComparison.OrdinalIgnoreCase) || input == "0")
            {
                offsetGapType = 0;
                return true;
            }
            if (input.Equals("FILLETED", StringComparison.OrdinalIgnoreCase) || input == "1")
            {
                offsetGapType = 1;
                return true;
            }
            if (input.Equals("CHAMFERED", StringComparison.OrdinalIgnoreCase) || input == "2")
            {
                offsetGapType = 2;
                return true;
            }
            return false;
        }

        public static string FormatOffsetGapType(int offsetGapType) => offsetGapType switch
        {
            1 => "FILLETED",
            2 => "CHAMFERED",
            _ => "EXTENDED",
        };

        /// <summary>
        /// Pressing Enter finishes the command without writing any value.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
    }
}

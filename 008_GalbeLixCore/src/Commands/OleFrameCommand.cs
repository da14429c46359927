/*
 * Reads an integer from 0 to 2 and stores it as the OLE frame setting, then echoes it through
 * FormatOleFrame and redraws. Start shows the current value. OnText trims, parses and range-checks
 * with IsValidOleFrame, and it writes only when both checks pass.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Mô phỏng <c>OLEFRAME</c> (0 off | 1 on | 2 on but not plotted).
    /// Nhận số nguyên 0-2 và lưu vào <c>DraftingSettings.OleFrame</c>.
    /// </summary>
    public sealed class OleFrameCommand : CadCommandBase
    {
        public override string Name => "OLEFRAME";

        public override void Start(CommandContext ctx)
        {
            int current = ctx.Settings.OleFrame;
            Prompt = "OLEFRAME (0=off, 1=on, 2=on but not plotted):";
            ctx.Msg("OLEFRAME hiện tại: " + FormatOleFrame(current));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var input = text.Trim();
            if (input.Length == 0) return CommandResult.Continue;

            // Parses with the invariant culture first and falls back to the current culture. A
            // non-number such as "on" gets the integer message.
            if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame)
                && !int.TryParse(input, out frame))
            {
                ctx.Msg("OLEFRAME: nhập số nguyên (0–2).");
                return CommandResult.Continue;
            }

            // A number that parses but is out of range, such as 5 or -1, gets the range message,
            // and the setting stays unchanged.
            if (!IsValidOleFrame(frame))
            {
                ctx.Msg("OLEFRAME: giá trị phải từ 0 đến 2.");
                return CommandResult.Continue;
            }

            ctx.Settings.OleFrame = frame;
            ctx.Msg("OLEFRAME: " + FormatOleFrame(frame));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

        public static bool IsValidOleFrame(int oleFrame) => oleFrame >= 0 && oleFrame <= 2;

        /// <summary>
        /// Values outside 0 to 2 are printed as the bare number with no label.
        /// </summary>
        public static string FormatOleFrame(int oleFrame) => oleFrame switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            2 => "2 (on but not plotted)",
            _ => oleFrame.ToString(CultureInfo.InvariantCulture),
        };
    }
}

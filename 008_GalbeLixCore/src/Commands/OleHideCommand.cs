/*
 * Reads an integer from 0 to 3 and stores it as the OLE hide setting, echoing it through
 * FormatOleHide and redrawing. Start shows the stored value. OnText trims, parses, checks the
 * range with IsValidOleHide and writes only when both checks pass. Enter finishes without a
 * change.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Mô phỏng <c>OLEHIDE</c> (0 hiển thị tất cả | 1 ẩn khi in | 2 ẩn khi hiển thị | 3 ẩn tất cả).
    /// Nhận số nguyên 0-3 và lưu vào <c>DraftingSettings.OleHide</c>.
    /// </summary>
    public sealed class OleHideCommand : CadCommandBase
    {
        public override string Name => "OLEHIDE";

        public override void Start(CommandContext ctx)
        {
            int current = ctx.Settings.OleHide;
            Prompt = "OLEHIDE (0=show all, 1=hide plot, 2=hide display, 3=hide all):";
            ctx.Msg("OLEHIDE hiện tại: " + FormatOleHide(current));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var input = text.Trim();
            if (input.Length == 0) return CommandResult.Continue;

            // Tries the invariant culture, then the current culture. Text that is not an integer
            // gets the first message, while a number like 4 parses and falls through to the range
            // check.
            if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hide)
                && !int.TryParse(input, out hide))
            {
                ctx.Msg("OLEHIDE: nhập số nguyên (0–3).");
                return CommandResult.Continue;
            }

            // Out-of-range values such as -1 or 4 get the range message and leave the stored value
            // as it was.
            if (!IsValidOleHide(hide))
            {
                ctx.Msg("OLEHIDE: giá trị phải từ 0 đến 3.");
                return CommandResult.Continue;
            }

            ctx.Settings.OleHide = hide;
            ctx.Msg("OLEHIDE: " + FormatOleHide(hide));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

        public static bool IsValidOleHide(int oleHide) => oleHide >= 0 && oleHide <= 3;

        /// <summary>
        /// Any value outside 0 to 3, for example a stored 7, is shown as its plain number without a
        /// label.
        /// </summary>
        public static string FormatOleHide(int oleHide) => oleHide switch
        {
            0 => "0 (show all)",
            1 => "1 (hide plot)",
            2 => "2 (hide display)",
            3 => "3 (hide all)",
            _ => oleHide.ToString(CultureInfo.InvariantCulture),
        };
    }
}

/*
 * Reads and writes the entity lineweight through LineweightDisplay, which converts between the
 * integer code used for input and display and the millimetre value held in CurrentLineweight.
 * Parsing and its error text both come from LineweightDisplay, and a failure keeps the prompt
 * open.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// AutoCAD CELWEIGHT — entity lineweight (BYLAYER, BYBLOCK, or hundredths of a millimetre).
    /// Stored via <see cref="DraftingSettings.CurrentLineweight"/>.
    /// </summary>
    public sealed class CelWeightCommand : CadCommandBase
    {
        public const string ByLayerName = "BYLAYER";
        public const string ByBlockName = "BYBLOCK";

        public override string Name { get { return "CELWEIGHT"; } }

        public override void Start(CommandContext ctx)
        {
            Prompt = "CELWEIGHT [BYLAYER / BYBLOCK / phần trăm mm]:";
            ctx.Msg("CELWEIGHT hiện tại: " + FormatCeLweight(Current(ctx.Settings)));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = text.Trim();
            if (string.IsNullOrEmpty(input))
            {
                return CommandResult.Continue;
            }

            int ceLweight;
            string error;
            if (!TrySetCeLweight(input, out ceLweight, out error))
            {
                ctx.Msg(error ?? "CELWEIGHT: không hợp lệ '" + input + "'. Dùng BYLAYER, BYBLOCK, hoặc phần trăm mm (>0).");
                return CommandResult.Continue;
            }

            // A code of -2 is still stored after this message; the message is only a notice.
            if (ceLweight == -2)
            {
                ctx.Msg("CELWEIGHT: ZalleTia chưa có bề dày theo khối — nét mới sẽ chạy như BYLAYER.");
            }

            // Storage is in millimetres, so the code is converted on the way in, and Current
            // converts it back for display.
            ctx.Settings.CurrentLineweight = LineweightDisplay.CeLweightToMm(ceLweight);
            // Shows the value read back from storage rather than the parsed code, so any change
            // made by the round trip through millimetres is visible.
            ctx.Msg("CELWEIGHT: " + FormatCeLweight(Current(ctx.Settings)));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return CommandResult.Completed;
        }

        public static int Current(DraftingSettings settings)
        {
            return LineweightDisplay.CeLweightFromMm(settings.CurrentLineweight);
        }

        public static string FormatCeLweight(int ceLweight)
        {
            return LineweightDisplay.FormatCeLweight(ceLweight);
        }

        public static bool TrySetCeLweight(string input, out int ceLweight, out string error)
        {
            return LineweightDisplay.TryParseCeLweight(input, out ceLweight, out error);
        }
    }
}

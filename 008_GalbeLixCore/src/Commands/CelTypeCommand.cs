/*
 * Sets the current entity linetype name, accepting BYLAYER, BYBLOCK or a name present in the
 * document's linetype table. Matching ignores letter case, and the stored name takes the table's
 * own spelling. Unknown names report an error and keep the prompt open; Enter ends with no change.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands
{
    public sealed class CelTypeCommand : CadCommandBase
    {
        public const string ByLayerName = "BYLAYER";
        public const string ByBlockName = "BYBLOCK";

        public override string Name { get { return "CELTYPE"; } }

        public override void Start(CommandContext ctx)
        {
            string cur = ctx.Settings.CeLtype;
            Prompt = "CELTYPE [BYLAYER / BYBLOCK / tên linetype]:";
            ctx.Msg("CELTYPE hiện tại: " + FormatCeLtype(cur));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = text.Trim();
            if (string.IsNullOrEmpty(input))
            {
                return CommandResult.Continue;
            }

            string canonical;
            if (!TrySetName(input, ctx, out canonical))
            {
                ctx.Msg("CELTYPE: không có linetype '" + input + "'. Dùng BYLAYER, BYBLOCK, hoặc tên trong bảng linetype.");
                return CommandResult.Continue;
            }

            ctx.Settings.CeLtype = canonical;
            ctx.Msg("CELTYPE: " + FormatCeLtype(canonical));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return CommandResult.Completed;
        }

        public static string FormatCeLtype(string ceLtype)
        {
            return ceLtype;
        }

        public static bool TrySetName(string input, CommandContext ctx, out string name)
        {
            name = input.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Special names are normalized to the upper-case constants, so "ByLayer" is stored as
            // "BYLAYER".
            if (name.Equals(ByLayerName, System.StringComparison.OrdinalIgnoreCase))
            {
                name = ByLayerName;
                return true;
            }

            if (name.Equals(ByBlockName, System.StringComparison.OrdinalIgnoreCase))
            {
                name = ByBlockName;
                return true;
            }

            // Runs before the search so that any default entries it adds to the table can be
            // matched.
            ctx.Document.Linetypes.EnsureDefaults();
            // A linear scan with case-insensitive comparison, where the first matching key wins
            // and its spelling replaces the typed name. For example, typed "dashed" becomes
            // "Dashed" if that is the key.
            foreach (string known in ctx.Document.Linetypes.Types.Keys)
            {
                if (string.Equals(known, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    name = known;
                    return true;
                }
            }

            return false;
        }
    }
}

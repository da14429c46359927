/*
 * Reads and sets the TileMode setting, accepting only 0 or 1, and moves the document between the
 * Model layout and a named layout to match. OnText parses and validates the input, stores it,
 * switches the tab through SwitchTab and then redraws. Enter ends the command without changing
 * anything.
 */
using System.Globalization;
using System.Linq;

namespace GalbeLix.Core.Commands;

public sealed class TileModeCommand : CadCommandBase
{
    public override string Name => "TILEMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.TileMode;
        Prompt = "TILEMODE (0=paper space, 1=model space):";
        ctx.Msg($"TILEMODE hiện tại: {FormatTileMode(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0)
            return CommandResult.Continue;

        // The invariant culture is tried first, and the current culture is the fallback, so
        // culture-specific sign or digit forms are still read.
        if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            if (!int.TryParse(input, out value))
            {
                ctx.Msg("TILEMODE: nhập số nguyên (0 hoặc 1).");
                return CommandResult.Continue;
            }
        }

        if (!IsValidTileMode(value))
        {
            ctx.Msg("TILEMODE: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.TileMode = value;
        SwitchTab(value, ctx);
        ctx.Msg($"TILEMODE: {FormatTileMode(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static void SwitchTab(int tileMode, CommandContext ctx)
    {
        var doc = ctx.Document;
        // A switch happens only when the value and the current tab disagree; 0 on a paper layout
        // or 1 on Model leaves the layout as it is.
        var isModel = Document.NamedLayoutLibrary.IsModelLayout(doc.CurrentLayoutName);

        if (tileMode == 0 && isModel)
        {
            // The first key of NamedLayouts is used. When there is none, TileMode is still stored
            // as 0, but the Model tab stays current.
            var layoutName = doc.NamedLayouts.Keys.FirstOrDefault();
            if (layoutName is null)
                return;

            Document.NamedLayoutLibrary.Set(doc, layoutName, out _);
            // CtabPath is read back from the document after Set, so it records whatever layout Set
            // made current.
            ctx.Settings.CtabPath = doc.CurrentLayoutName;
            return;
        }

        if (tileMode == 1 && !isModel)
        {
            Document.NamedLayoutLibrary.Set(doc, "Model", out _);
            ctx.Settings.CtabPath = "Model";
        }
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidTileMode(int tileMode) => tileMode is 0 or 1;

    public static string FormatTileMode(int tileMode) =>
        tileMode switch
        {
            0 => "0 (paper space)",
            1 => "1 (model space)",
            _ => tileMode.ToString(CultureInfo.InvariantCulture)
        };
}

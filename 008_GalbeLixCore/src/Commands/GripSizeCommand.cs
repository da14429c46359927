/*
 * Sets the grip box size in pixels held in ctx.Settings.GripSize. Start echoes the current size.
 * OnText parses an integer, rejects zero or negative values and keeps prompting, and otherwise
 * stores the size and redraws.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class GripSizeCommand : CadCommandBase
{
    public override string Name => "GRIPSIZE";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.GripSize;
        Prompt = "GRIPSIZE (kích thước grip box px > 0):";
        ctx.Msg("GRIPSIZE hiện tại: " + FormatGripSize(current) + " px");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // Invariant parsing is tried first and the current culture second, so either form is
        // accepted. For example, "10" gives 10, while "abc" fails both parses and the user is
        // prompted again.
        if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int size)
            && !int.TryParse(input, out size))
        {
            ctx.Msg("GRIPSIZE: nhập số nguyên (> 0).");
            return CommandResult.Continue;
        }

        if (size <= 0)
        {
            ctx.Msg("GRIPSIZE: giá trị phải > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripSize = size;
        ctx.Msg("GRIPSIZE: " + FormatGripSize(size) + " px");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Formats with the invariant culture so the echoed number is written the same way in every
    /// locale.
    /// </summary>
    public static string FormatGripSize(int gripSize)
        => gripSize.ToString(CultureInfo.InvariantCulture);
}

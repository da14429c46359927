/*
 * Lets the user set the crosshair cursor size as a whole percentage from 1 to 100. Start shows the
 * stored value, and OnText parses, range-checks and stores a new one, then redraws. Invalid text
 * keeps the command waiting for another entry, while Enter ends it without changing anything.
 */
namespace GalbeLix.Core.Commands;

public sealed class CursorSizeCommand : CadCommandBase
{
    public override string Name => "CURSORSIZE";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.CursorSize;
        Prompt = "CURSORSIZE (kích thước crosshair % 1–100):";
        ctx.Msg($"CURSORSIZE hiện tại: {FormatCursorSize(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = text.Trim();
        if (string.IsNullOrEmpty(line))
            return CommandResult.Continue;

        // Invariant culture is tried first, then the current culture. For example " 42 " trims to
        // "42", passes the range check, and is stored and shown as "42%". "0" parses but is
        // refused by the range check, and "abc" fails both parses.
        if (!int.TryParse(line, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var size)
            && !int.TryParse(line, out size))
        {
            ctx.Msg("CURSORSIZE: nhập số nguyên (1–100).");
            return CommandResult.Continue;
        }

        if (!IsValidCursorSize(size))
        {
            ctx.Msg("CURSORSIZE: giá trị phải từ 1 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CursorSize = size;
        ctx.Msg($"CURSORSIZE: {FormatCursorSize(size)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidCursorSize(int cursorSize) => cursorSize is >= 1 and <= 100;

    public static string FormatCursorSize(int cursorSize) =>
        $"{cursorSize.ToString(System.Globalization.CultureInfo.InvariantCulture)}%";
}

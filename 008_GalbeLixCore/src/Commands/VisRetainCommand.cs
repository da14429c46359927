/*
 * Sets the VISRETAIN flag from ON, OFF, TOGGLE, 1 or 0, writes it to both ctx.Settings and
 * ctx.Document, then redraws. The current value used for display and for TOGGLE is true only when
 * both copies are true.
 */
namespace GalbeLix.Core.Commands;

/// <summary>VISRETAIN — xref layer visibility retention (project-level).</summary>
public sealed class VisRetainCommand : CadCommandBase
{
    public override string Name => "VISRETAIN";

    public override void Start(CommandContext ctx)
    {
        Prompt = "VISRETAIN [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg($"VISRETAIN hiện tại: {FormatVisRetain(HienTai(ctx))}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = text.Trim();
        // Blank text is ignored rather than completing the command. Enter goes to OnEnter, which
        // ends the command without changing the flag.
        if (line.Length == 0) return CommandResult.Continue;

        if (!TryParseInput(line, HienTai(ctx), out var visRetain))
        {
            ctx.Msg("VISRETAIN: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetVisRetain(visRetain, ctx);
    }

    public static CommandResult SetVisRetain(bool visRetain, CommandContext ctx)
    {
        ctx.Settings.VisRetain = visRetain;
        ctx.Document.VisRetain = visRetain;
        ctx.Msg($"VISRETAIN: {FormatVisRetain(visRetain)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static bool HienTai(CommandContext ctx) =>
        ctx.Document.VisRetain && ctx.Settings.VisRetain;

    public static bool TryParseInput(string input, bool current, out bool visRetain)
    {
        // visRetain starts as current, so a failed parse hands back the unchanged value.
        visRetain = current;
        if (input.Length == 0) return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            visRetain = true;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            visRetain = false;
            return true;
        }

        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            // TOGGLE flips the combined value. If the document says ON but settings say OFF,
            // current is OFF, so both copies become ON.
            visRetain = !current;
            return true;
        }

        return false;
    }

    public static string FormatVisRetain(bool visRetain) => visRetain ? "ON" : "OFF";

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/*
 * Holds the ANNOALLVISIBLE on/off flag in DraftingSettings and decides whether an annotative
 * object is drawn. Typed ON, OFF, TOGGLE, 1 or 0 is resolved against the current flag and stored,
 * then a status message is shown and a redraw requested. Enter ends the command without a change.
 * IsAnnotativeVisible shows every object while the flag is on; otherwise one of the object's
 * scales must match the current scale.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AnnoAllVisibleCommand : CadCommandBase
{
    public override string Name => "ANNOALLVISIBLE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "ANNOALLVISIBLE [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg("ANNOALLVISIBLE hiện tại: " + FormatAnnoAllVisible(ctx.Settings.AnnoAllVisible));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Unlike Enter, blank text keeps the command waiting instead of ending it.
        if (trimmed.Length == 0)
            return CommandResult.Continue;

        if (!TryParseInput(trimmed, ctx.Settings.AnnoAllVisible, out var annoAllVisible))
        {
            ctx.Msg("ANNOALLVISIBLE: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetAnnoAllVisible(annoAllVisible, ctx);
    }

    public static CommandResult SetAnnoAllVisible(bool annoAllVisible, CommandContext ctx)
    {
        ctx.Settings.AnnoAllVisible = annoAllVisible;
        ctx.Msg(FormatStatus(annoAllVisible));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, bool current, out bool annoAllVisible)
    {
        // On failure the output keeps the current flag, so callers can use it unchanged.
        annoAllVisible = current;
        if (input.Length == 0)
            return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            annoAllVisible = true;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            annoAllVisible = false;
            return true;
        }

        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            // TOGGLE flips the flag passed in, so a current ON yields OFF.
            annoAllVisible = !current;
            return true;
        }

        return false;
    }

    public static string FormatAnnoAllVisible(bool annoAllVisible)
        => annoAllVisible ? "ON" : "OFF";

    public static string FormatStatus(bool annoAllVisible)
        => annoAllVisible
            ? "ANNOALLVISIBLE: ON — hiện tất cả annotation scale"
            : "ANNOALLVISIBLE: OFF — chỉ hiện đối tượng khớp scale hiện tại (ObjectAnnotationScales)";

    public static bool IsAnnotativeVisible(bool annoAllVisible,
        IEnumerable<double>? objectScales,
        double currentScale)
    {
        if (annoAllVisible)
            return true;

        // With the flag off, a null or empty scale list leaves the object hidden.
        if (objectScales is null)
            return false;

        foreach (var s in objectScales)
        {
            // Matching uses an absolute tolerance of 1e-12, so a current scale of 0.5 matches the
            // object scales {1, 0.5} but not 0.5000001.
            if (Math.Abs(s - currentScale) <= 1e-12)
                return true;
        }

        return false;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

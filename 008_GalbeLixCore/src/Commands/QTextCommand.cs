using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

// ─────────────────────────────────────────────────────────────
//  QTEXT — quick text render toggle
// ─────────────────────────────────────────────────────────────

/// <summary>
/// <c>QTEXT [ON/OFF/TOGGLE/1/0]</c> — persists <see cref="DraftingSettings.QText"/>,
/// reports the new value on the command line and redraws.
/// </summary>
public sealed class QTextCommand : CadCommandBase
{
    /// <inheritdoc />
    public override string Name => "QTEXT";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.QText;
        Prompt = "QTEXT [ON/OFF/TOGGLE]:";
        ctx.Msg($"QTEXT hiện tại: {FormatQText(current)}");
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Empty text keeps the prompt open; only Enter ends QTEXT without a change.
        if (input.Length == 0) return CommandResult.Continue;

        if (!TryParseInput(input, out var newValue))
        {
            ctx.Msg("QTEXT: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        // A null result means TOGGLE, so the stored value is flipped.
        var toggled = newValue ?? !ctx.Settings.QText;
        return SetQText(toggled, ctx);
    }

    /// <summary>Set QText + emit + Redraw.</summary>
    public static CommandResult SetQText(bool qtext, CommandContext ctx)
    {
        ctx.Settings.QText = qtext;
        ctx.Msg($"QTEXT: {FormatQText(qtext)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Parse an input string into a bool intent. Returns false only
    /// for unrecognised values: ON/1 → true, OFF/0 → false, TOGGLE → null
    /// (caller flips against current value).</summary>
    public static bool TryParseInput(string input, out bool? value)
    {
        value = null;
        // Empty input is rejected here as well, for callers that skip OnText's trim-and-check.
        if (input.Length == 0) return false;

        // ON, OFF and TOGGLE ignore case; the digits must be exactly "1" or "0", so "01" is
        // rejected.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            value = true;
            return true;
        }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            value = false;
            return true;
        }
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            return true; // value stays null → caller detects "toggle intent"
        }
        return false;
    }

    /// <summary>Human-readable ON/OFF label for message output.</summary>
    public static string FormatQText(bool qtext) => qtext ? "ON" : "OFF";

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter without keyword completes the command without changes.
        return CommandResult.Completed;
    }
}

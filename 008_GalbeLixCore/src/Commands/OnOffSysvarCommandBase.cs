/*
 * Gives shared ON/OFF handling for boolean settings. Subclasses supply only Get and Set. Start
 * shows the current value, OnText parses input with TryParseOnOff, stores the value, reports it
 * and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ON/OFF system variable kept in <see cref="DraftingSettings"/>: ON/OFF/TOGGLE or 1/0 sets it,
/// Enter keeps the current value, anything else re-prompts.
/// </summary>
public abstract class OnOffSysvarCommandBase : CadCommandBase
{
    protected abstract bool Get(DraftingSettings s);
    protected abstract void Set(DraftingSettings s, bool value);

    public override void Start(CommandContext ctx)
    {
        Prompt = $"{Name} [ON/OFF/TOGGLE] <{FormatOnOff(Get(ctx.Settings))}>:";
        ctx.Msg($"{Name} hiện tại: {FormatOnOff(Get(ctx.Settings))}");
    }

    /// <summary>
    /// Enter finishes without changing the setting.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var typed = (text ?? "").Trim();
        if (typed.Length == 0) return OnEnter(ctx);
        // The current value is passed in so that TOGGLE can flip it; invalid input keeps the
        // command open.
        if (!TryParseOnOff(typed, Get(ctx.Settings), out var value))
        {
            ctx.Msg($"{Name}: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }
        Set(ctx.Settings, value);
        ctx.Msg($"{Name}: {FormatOnOff(value)}");
        // The display is redrawn after any accepted value, even one that equals the old value.
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>ON/1, OFF/0 or TOGGLE (flips <paramref name="current"/>); whole words, any case.</summary>
    public static bool TryParseOnOff(string input, bool current, out bool value)
    {
        // On failure the out value stays equal to current.
        value = current;
        input = (input ?? "").Trim();
        // "1" and "0" must match exactly, while the words are compared case-insensitively.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1") { value = true; return true; }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0") { value = false; return true; }
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase)) { value = !current; return true; }
        return false;
    }

    public static string FormatOnOff(bool value) => value ? "ON" : "OFF";
}

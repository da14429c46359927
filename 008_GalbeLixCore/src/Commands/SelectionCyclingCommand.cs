/*
 * Lets the user set the SelectionCycling setting by typing OFF, ON, LIST or 0, 1, 2. Start shows
 * the current value. OnText trims and parses the reply through TryParseInput, then
 * SetSelectionCycling stores it, echoes it and redraws. An empty reply keeps the command waiting,
 * an unrecognised reply prints usage and waits again, and Enter completes without changing
 * anything.
 */
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Bật chế độ chọn đối tượng lặp lại khi chồng chéo (AutoCAD SELECTIONCYCLING).
/// ARCH-930.
/// </summary>
public sealed class SelectionCyclingCommand : CadCommandBase
{
    public override string Name => "SELECTIONCYCLING";

    public override void Start(CommandContext ctx)
    {
        Prompt = $"{Name} [OFF/ON/LIST] <LIST>:";
        ctx.Msg($"{Name} hiện tại: {FormatSelectionCycling(ctx.Settings.SelectionCycling)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0)
            return CommandResult.Continue;

        // Keywords match case-insensitively but digits must match exactly. So "on" and "1" both
        // give On, while "01" or "+1" is rejected.
        if (!TryParseInput(input, out var selectionCycling))
        {
            ctx.Msg($"{Name}: dùng OFF, ON, LIST, hoặc 0/1/2.");
            return CommandResult.Continue;
        }

        return SetSelectionCycling(selectionCycling, ctx);
    }

    public static CommandResult SetSelectionCycling(SelectionCycling selectionCycling, CommandContext ctx)
    {
        ctx.Settings.SelectionCycling = selectionCycling;
        ctx.Msg($"SELECTIONCYCLING: {FormatSelectionCycling(selectionCycling)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, out SelectionCycling selectionCycling)
    {
        // The out value starts as OnWithList, so a false return leaves it holding OnWithList, not
        // Off.
        selectionCycling = SelectionCycling.OnWithList;
        if (input.Length == 0) return false;

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            selectionCycling = SelectionCycling.Off;
            return true;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            selectionCycling = SelectionCycling.On;
            return true;
        }

        if (input.Equals("LIST", StringComparison.OrdinalIgnoreCase) || input == "2")
        {
            selectionCycling = SelectionCycling.OnWithList;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any value other than Off or On, including OnWithList, is shown as LIST.
    /// </summary>
    public static string FormatSelectionCycling(SelectionCycling selectionCycling) => selectionCycling switch
    {
        SelectionCycling.Off => "OFF",
        SelectionCycling.On => "ON",
        _ => "LIST"
    };

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

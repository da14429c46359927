/*
 * Sets DraftingSettings.ProxyGraphics to 0 or 1 from ON, OFF, TOGGLE or the digits 1 and 0 typed
 * at the prompt. OnText passes the trimmed text and the current setting to TryParseInput, and
 * SetProxyGraphics writes a recognised result, prints the new state and redraws. Blank text and
 * unknown words keep the prompt open; Enter completes without changing anything.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ProxyGraphicsCommand : CadCommandBase
{
    public override string Name => "PROXYGRAPHICS";

    public override void Start(CommandContext ctx)
    {
        Prompt = "PROXYGRAPHICS [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg($"PROXYGRAPHICS hiện tại: {FormatProxyGraphics(ctx.Settings.ProxyGraphics)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0)
            return CommandResult.Continue;

        if (!TryParseInput(input, ctx.Settings.ProxyGraphics, out var proxyGraphics))
        {
            ctx.Msg("PROXYGRAPHICS: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetProxyGraphics(proxyGraphics, ctx);
    }

    public static CommandResult SetProxyGraphics(int proxyGraphics, CommandContext ctx)
    {
        ctx.Settings.ProxyGraphics = proxyGraphics;
        ctx.Msg($"PROXYGRAPHICS: {FormatProxyGraphics(proxyGraphics)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// When the result is false, the output keeps current. Digits must match exactly, so "01" and
    /// "+1" are rejected; the words match case-insensitively.
    /// </summary>
    public static bool TryParseInput(string input, int current, out int proxyGraphics)
    {
        proxyGraphics = current;
        if (input.Length == 0)
            return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            proxyGraphics = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            proxyGraphics = 0;
            return true;
        }

        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            // Any current value other than 1 toggles to 1, including an out-of-range value such as
            // 5.
            proxyGraphics = current == 1 ? 0 : 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every value except 1 displays as OFF.
    /// </summary>
    public static string FormatProxyGraphics(int proxyGraphics)
        => proxyGraphics == 1 ? "ON" : "OFF";

    public static bool IsValidProxyGraphics(int proxyGraphics)
        => proxyGraphics is 0 or 1;

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;
}

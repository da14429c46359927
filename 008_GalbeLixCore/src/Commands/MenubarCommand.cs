/*
 * Reads and writes the menu bar flag MenubarEnabled, which must be 0 or 1, and records in
 * MenubarLastRun that the command ran. Typed input goes through TryParseInput, which leads either
 * to an error message with Continue or to a store followed by Finish; Enter only reports the
 * current state. Read paths use ResolveEnabled, which substitutes DefaultEnabled for an
 * out-of-range stored value without writing it, while EnsureDefaults writes that default back. The
 * static RunMenubar overloads give callers that already hold a value the same store-and-finish
 * path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MENUBAR command — menu bar display flag (0=off, 1=on).
/// </summary>
public sealed class MenubarCommand : CadCommandBase
{
    /// <summary>
    /// Used both as the starting out value when parsing and as the fallback for a stored value
    /// outside 0–1.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "MENUBAR";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"MENUBAR (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("MENUBAR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.MenubarEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MENUBAR: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Finish normalizes settings, sets the last-run flag, reports the stored value and redraws;
    /// every successful store in this class ends here.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.MenubarLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value, so a stored value outside 0–1 is replaced by 0 and the run is
    /// recorded.
    /// </summary>
    public static CommandResult RunMenubar(CommandContext ctx)
        => RunMenubar(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunMenubar(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("MENUBAR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.MenubarEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.MenubarEnabled))
            settings.MenubarEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.MenubarEnabled))
            return DefaultEnabled;
        return settings.MenubarEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var token = input.Trim();
        // ON and OFF match in any letter case; the exact tokens "1" and "0" are checked before
        // numeric parsing.
        if (token.Equals("ON", StringComparison.OrdinalIgnoreCase) || token == "1")
        {
            enabled = 1;
            return true;
        }

        if (token.Equals("OFF", StringComparison.OrdinalIgnoreCase) || token == "0")
        {
            enabled = 0;
            return true;
        }

        // Other numeric forms such as "+1" or "01" still parse to 1 under NumberStyles.Integer,
        // invariant culture first and then current; anything outside 0–1, such as 2, returns
        // false.
        return (int.TryParse(
                    token,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out enabled)
                || int.TryParse(token, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
               && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
        => $"MENUBAR hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.MenubarLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MENUBAR = {ResolveEnabled(settings)} (chưa mở menu bar UI).";
}

using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>SHORTCUTMENU</c> — đặt <see cref="DraftingSettings.ShortcutMenu"/> (0–31):
/// bit 1 default, 2 edit, 4 command, 8 command options, 16 time-sensitive.
/// </summary>
public sealed class ShortcutMenuCommand : CadCommandBase
{
    public override string Name => "SHORTCUTMENU";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.ShortcutMenu;
        // The accepted range is the full 0 to 31 mask, so any combination of the bit flags is allowed.
        Prompt = "SHORTCUTMENU (0–31, bit flags: 1=default, 2=edit, 4=command, 8=command options, 16=time-sensitive):";
        ctx.Msg("SHORTCUTMENU hiện tại: " + FormatShortcutMenu(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        // Empty input keeps the prompt open instead of ending the command, unlike the other
        // commands here.
        if (string.IsNullOrEmpty(trimmed)) return CommandResult.Continue;
        // The invariant culture is tried first, then the current culture, to accept locale digits
        // or signs.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            && !int.TryParse(trimmed, out value))
        {
            ctx.Msg("SHORTCUTMENU: nhập số nguyên (0–31).");
            return CommandResult.Continue;
        }
        if (!IsValidShortcutMenu(value))
        {
            ctx.Msg("SHORTCUTMENU: giá trị phải từ 0 đến 31.");
            return CommandResult.Continue;
        }
        ctx.Settings.ShortcutMenu = value;
        ctx.Msg("SHORTCUTMENU: " + FormatShortcutMenu(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidShortcutMenu(int shortcutMenu) => shortcutMenu is >= 0 and <= 31;

    public static string FormatShortcutMenu(int shortcutMenu)
    {
        // Zero is handled apart because no bit names would be listed for it.
        if (shortcutMenu == 0) return "0 (all disabled)";
        List<string> names = new();
        if ((shortcutMenu & 1) != 0) names.Add("default");
        if ((shortcutMenu & 2) != 0) names.Add("edit");
        if ((shortcutMenu & 4) != 0) names.Add("command");
        if ((shortcutMenu & 8) != 0) names.Add("command options");
        if ((shortcutMenu & 16) != 0) names.Add("time-sensitive");
        // Every value from 1 to 31 sets at least one bit, so the plain-number fallback is reached
        // only for values outside that range.
        if (names.Count > 0) return $"{shortcutMenu} ({string.Join(" + ", names)})";
        return shortcutMenu.ToString(CultureInfo.InvariantCulture);
    }
}

/*
 * Saves, restores and lists named layer states held in the document's LayerStates. Text is read in
 * two phases. In the option phase the user types S or R, optionally followed by a name on the same
 * line, or ? to list. S or R alone switches to the name phase, where the next text is taken as the
 * name for the chosen mode. Save and Restore are also public static entry points that trim and
 * check the name themselves.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYERSTATE — lưu/khôi phục layer state theo tên.
/// </summary>
public sealed class LayerStateCommand : CadCommandBase
{
    private enum Phase { Option, Name }

    private Phase _phase = Phase.Option;
    /// <summary>
    /// Read only in the Name phase, and always set by BeginNamePrompt before that phase is entered.
    /// </summary>
    private bool _saveMode;

    public override string Name => "LAYERSTATE";

    public override void Start(CommandContext ctx)
    {
        // Resetting the phase means a rerun of the command starts again at the option prompt, even
        // if an earlier run stopped while waiting for a name.
        _phase = Phase.Option;
        Prompt = "LAYERSTATE [S]ave / [R]estore / [?] liệt kê:";
        ctx.Msg("LAYERSTATE");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank or all-space input returns Continue in either phase and changes nothing.
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        if (_phase == Phase.Name)
        {
            // Once a name phase is reached, the trimmed text is used whole as the name, so a name
            // that starts with S, R or ? is taken literally here.
            return _saveMode ? Save(input, ctx) : Restore(input, ctx);
        }

        if (input is "?" or "??")
            return List(ctx);

        // Only the first character selects the option. "sBase" and "S Base" both save under
        // "Base", "R" alone asks for a name, and "Sx" saves under "x".
        if (TrySplitOption(input, out var opt, out var name))
        {
            return opt switch
            {
                'S' => string.IsNullOrEmpty(name) ? BeginNamePrompt(true, ctx) : Save(name, ctx),
                'R' => string.IsNullOrEmpty(name) ? BeginNamePrompt(false, ctx) : Restore(name, ctx),
                _ => UnknownOption(ctx)
            };
        }

        return UnknownOption(ctx);
    }

    private CommandResult BeginNamePrompt(bool save, CommandContext ctx)
    {
        _saveMode = save;
        _phase = Phase.Name;
        Prompt = save ? "Tên layer state để lưu:" : "Tên layer state để khôi phục:";
        return CommandResult.Continue;
    }

    private static CommandResult UnknownOption(CommandContext ctx)
    {
        ctx.Msg("LAYERSTATE: dùng S (Save), R (Restore), hoặc ? (liệt kê).");
        return CommandResult.Continue;
    }

    private static bool TrySplitOption(string input, out char option, out string name)
    {
        option = default;
        name = "";
        if (input.Length == 0)
            return false;

        var c = char.ToUpperInvariant(input[0]);
        if (c is not ('S' or 'R'))
            return false;

        option = c;
        // The rest of the input after the option letter has its leading spaces removed. For
        // example, "R   Plan" gives 'R' and "Plan", and a one-character input gives an empty name.
        name = input.Length > 1 ? input[1..].TrimStart() : "";
        return true;
    }

    public static CommandResult Save(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYERSTATE Save: cần tên layer state.");
            return CommandResult.Continue;
        }

        ctx.Document.LayerStates.Save(name, ctx.Document);
        ctx.Msg($"Layer state đã lưu: {name} ({ctx.Document.Layers.Count} layer).");
        return CommandResult.Completed;
    }

    public static CommandResult Restore(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYERSTATE Restore: cần tên layer state.");
            return CommandResult.Continue;
        }

        // A false result means no state has that name; the message then offers the list command,
        // and the method returns Completed, unlike an empty name, which returns Continue. The
        // missing list holds the names of layers in the state that the drawing no longer has.
        if (!ctx.Document.LayerStates.Restore(name, ctx.Document, out var missing))
        {
            ctx.Msg($"LAYERSTATE: không có layer state '{name}'. Gõ ? để xem danh sách.");
            return CommandResult.Completed;
        }

        ctx.Msg($"Layer state đã khôi phục: {name}");
        if (missing.Count > 0)
        {
            ctx.Msg($"LAYERSTATE: {missing.Count} layer trong trạng thái này không còn trong bản vẽ, đã bỏ qua: {string.Join(", ", missing)}");
        }

        // Redraw happens only after a successful restore.
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult List(CommandContext ctx)
    {
        // Names are listed in the order LayerStates.Names yields them, and an empty collection
        // gives a single message.
        var names = ctx.Document.LayerStates.Names().ToList();
        if (names.Count == 0)
        {
            ctx.Msg("LAYERSTATE: chưa có layer state nào.");
            return CommandResult.Completed;
        }

        ctx.Msg($"Layer states ({names.Count}):");
        foreach (var n in names)
            ctx.Msg($"  {n}");

        return CommandResult.Completed;
    }
}

/*
 * Handles VIEWPORTS, which saves, restores, lists and deletes named snapshots of the document's
 * paper viewports through NamedViewportConfigLibrary. Input is read in two phases. The option
 * phase accepts a keyword or letter, optionally followed by a name. When no name is given,
 * BeginNamePrompt records the option in _pendingOption and switches to the name phase, where the
 * next line is taken as the name. Save, Restore, Delete and List are static and can be called
 * directly.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>VIEWPORTS</c>: save/restore/list/delete named viewport configurations of the document's
/// paper viewports. Configurations are stored by name; the drawing area is not split by them.
/// </summary>
public sealed class ViewportsCommand : CadCommandBase
{
    /// <summary>
    /// Full keywords are matched before the single-letter fallback. List is matched separately
    /// because it takes no name.
    /// </summary>
    private static readonly (string Keyword, char Option)[] KeywordOptions =
    {
        ("Save", 'S'), ("Restore", 'R'), ("Delete", 'D')
    };

    private enum Phase { Option, Name }

    private Phase _phase;
    /// <summary>
    /// The option chosen in the option phase; it only matters while _phase is Name, and
    /// BeginNamePrompt only ever sets it to 'S', 'R' or 'D'.
    /// </summary>
    private char _pendingOption;

    public override string Name => "VIEWPORTS";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Option;
        _pendingOption = '\0';
        Prompt = "VIEWPORTS [Save/Restore/List/Delete] <name>:";
        ctx.Msg("VIEWPORTS — lưu/khôi phục cấu hình khung nhìn không gian giấy (cấu hình được lưu theo tên; vùng vẽ chưa chia khung theo nó).");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = text.Trim();
        // Blank input is ignored in both phases, so the current prompt simply stays.
        if (string.IsNullOrEmpty(line)) return CommandResult.Continue;

        // In the name phase the whole trimmed line is the name, so a name like "List" or "S" is
        // not read as an option.
        if (_phase == Phase.Name)
            return ExecuteNamedAction(_pendingOption, line, ctx);

        if (TryParseOption(line, out var option, out var name))
        {
            return option switch
            {
                'L' => List(ctx),
                'S' => string.IsNullOrEmpty(name) ? BeginNamePrompt('S', ctx) : Save(name, ctx),
                'R' => string.IsNullOrEmpty(name) ? BeginNamePrompt('R', ctx) : Restore(name, ctx),
                'D' => string.IsNullOrEmpty(name) ? BeginNamePrompt('D', ctx) : Delete(name, ctx),
                _ => UnknownOption(ctx)
            };
        }

        return UnknownOption(ctx);
    }

    private CommandResult BeginNamePrompt(char option, CommandContext ctx)
    {
        _pendingOption = option;
        _phase = Phase.Name;
        // The fallback arm keeps the existing prompt; OnText only calls this with 'S', 'R' or 'D'.
        Prompt = option switch
        {
            'S' => "Tên cấu hình viewport để lưu:",
            'R' => "Tên cấu hình viewport để khôi phục:",
            'D' => "Tên cấu hình viewport để xóa:",
            _ => Prompt
        };
        return CommandResult.Continue;
    }

    private static CommandResult ExecuteNamedAction(char option, string name, CommandContext ctx) => option switch
    {
        'S' => Save(name, ctx),
        'R' => Restore(name, ctx),
        'D' => Delete(name, ctx),
        _ => UnknownOption(ctx)
    };

    private static CommandResult UnknownOption(CommandContext ctx)
    {
        ctx.Msg("VIEWPORTS: dùng S (Save), R (Restore), L (List), hoặc D (Delete).");
        return CommandResult.Continue;
    }

    private static bool TryParseOption(string input, out char option, out string name)
    {
        option = '\0';
        name = "";

        if (input.Equals("List", StringComparison.OrdinalIgnoreCase)
            || input.Equals("L", StringComparison.OrdinalIgnoreCase))
        {
            option = 'L';
            return true;
        }

        foreach (var entry in KeywordOptions)
        {
            var keyword = entry.Keyword;
            var map = entry.Option;
            if (input.Equals(keyword, StringComparison.OrdinalIgnoreCase))
            {
                option = map;
                return true;
            }

            // A keyword followed by a space carries the name inline, so "save Plan A" saves under
            // "Plan A".
            if (input.StartsWith(keyword + " ", StringComparison.OrdinalIgnoreCase))
            {
                option = map;
                name = input[(keyword.Length + 1)..].Trim();
                return true;
            }
        }

        if (input.Length == 0) return false;

        // Single-letter shortcut: S/R/D.
        var c = char.ToUpperInvariant(input[0]);
        if (c is 'S' or 'R' or 'D')
        {
            option = c;
            name = input.Length > 1 ? input[1..].TrimStart() : "";
            return true;
        }

        return false;
    }

    public static CommandResult Save(string name, CommandContext ctx)
    {
        name = name.Trim();
        // OnText never passes a blank name here, because bare "S" goes to the name prompt and
        // name-phase lines are non-empty. Only a direct call hits this branch, and it keeps the
        // command open.
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("VIEWPORTS Save: cần tên cấu hình.");
            return CommandResult.Continue;
        }

        NamedViewportConfigLibrary.Save(ctx.Document, name);
        // The count reported is the document's paper viewport count, read after the save.
        var count = ctx.Document.PaperViewports.Count;
        ctx.Msg(FormatSavedMessage(name, count));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult Restore(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("VIEWPORTS Restore: cần tên cấu hình.");
            return CommandResult.Continue;
        }

        // An unknown name still ends the command with Completed, unlike a blank name, so the
        // operator must run VIEWPORTS again to try another.
        if (!NamedViewportConfigLibrary.Restore(ctx.Document, name))
        {
            ctx.Msg($"VIEWPORTS: không có cấu hình '{name}'. Gõ L để xem danh sách.");
            return CommandResult.Completed;
        }

        var count = ctx.Document.PaperViewports.Count;
        ctx.Msg(FormatRestoredMessage(name, count));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult Delete(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("VIEWPORTS Delete: cần tên cấu hình.");
            return CommandResult.Continue;
        }

        if (!NamedViewportConfigLibrary.Delete(ctx.Document, name))
        {
            ctx.Msg($"VIEWPORTS: không có cấu hình '{name}'. Gõ L để xem danh sách.");
            return CommandResult.Completed;
        }

        ctx.Msg(FormatDeletedMessage(name));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult List(CommandContext ctx)
    {
        // Names are collected once. Each entry's viewport count is then read from
        // Document.NamedViewportConfigs under that name.
        var names = NamedViewportConfigLibrary.Names(ctx.Document).ToList();
        if (names.Count == 0)
        {
            ctx.Msg("VIEWPORTS: chưa có cấu hình viewport nào.");
            return CommandResult.Completed;
        }

        ctx.Msg($"VIEWPORTS: {names.Count} cấu hình.");
        foreach (var nm in names)
        {
            var count = ctx.Document.NamedViewportConfigs[nm].Count;
            ctx.Msg($"  {nm} ({count} viewport(s))");
        }

        return CommandResult.Completed;
    }

    public static string FormatSavedMessage(string name, int viewportCount)
        => $"VIEWPORTS: saved configuration '{name}' ({viewportCount} viewport(s)).";

    public static string FormatRestoredMessage(string name, int viewportCount)
        => $"VIEWPORTS: restored configuration '{name}' ({viewportCount} viewport(s)).";

    public static string FormatDeletedMessage(string name)
        => $"VIEWPORTS: deleted configuration '{name}'.";
}

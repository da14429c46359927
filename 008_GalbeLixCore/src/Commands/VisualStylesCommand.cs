/*
 * Lets the user list the visual styles, show the current one, or make a style current. The first
 * input picks an option; for Set, the name either follows on the same line or is asked for in a
 * second step. Listing merges the built-in styles from VsCurrentCommand.MvpStyles with the custom
 * names in DraftingSettings.VisualStyles, skipping blanks and names that differ only in case.
 * Setting turns short codes into a canonical name through VsCurrentCommand.TryParseInput, stores
 * the result as the drawing's visual style, and adds a new custom name to the settings list so
 * later listings show it.
 */
using System.Linq;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// VISUALSTYLES — lệnh hiển thị, kiểu vẽ.
/// L/List liệt kê kiểu; C/Current hiện kiểu đang dùng; S/Set chọn kiểu hiện hành.
/// Kiểu tùy chỉnh được thêm vào danh sách kiểu trong drawing settings.
/// </summary>
public sealed class VisualStylesCommand : CadCommandBase
{
    public override string Name => "VISUALSTYLES";

    /// <summary>
    /// Decides how the next text line is read; Start resets it to Option so a new run never begins
    /// in the name step.
    /// </summary>
    private Step _step = Step.Option;
    private enum Step { Option, SetName }

    public override void Start(CommandContext ctx)
    {
        _step = Step.Option;
        Prompt = "VISUALSTYLES [L]ist / [C]urrent / [S]et <Enter=list>:";
        var cur = VsCurrentCommand.ResolveVisualStyle(ctx.Settings);
        ctx.Msg($"VISUALSTYLES hiện tại: {cur}");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // In the name step a bare Enter neither lists nor cancels; it asks again for a name and
        // keeps the command running.
        if (_step == Step.SetName)
            return NeedName(ctx);
        return List(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty, so null, blank and whitespace-only input all behave like
        // Enter.
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        if (_step == Step.SetName)
            return FinishSet(t, ctx);
        return HandleOption(t, ctx);
    }

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // Splits at the first space, so "S MyStyle" gives op "S" and name "MyStyle"; the input was
        // already trimmed, so the space is never at index 0.
        var space = input.IndexOf(' ');
        string op;
        string? name = null;
        if (space > 0)
        {
            op = input.Substring(0, space).Trim();
            name = input[(space + 1)..].Trim();
            if (name.Length == 0)
                name = null;
        }
        else
        {
            op = input;
        }

        // Options match in any case; any other word, including a style name typed without S, only
        // prints the usage hint and keeps the command open.
        switch (op.ToUpperInvariant())
        {
            case "LIST": case "?": case "L":
                return List(ctx);
            case "CURRENT": case "C":
                return Current(ctx);
            case "SET": case "S":
                if (name != null)
                    return FinishSet(name, ctx);
                // Set without a name switches to the name step, so the next text line goes
                // straight to FinishSet.
                _step = Step.SetName;
                Prompt = "VISUALSTYLES S — tên kiểu hiển thị:";
                ctx.Msg("VISUALSTYLES S: nhập tên kiểu (2/W/H/R/S/C hoặc tên đầy đủ / tùy chỉnh).");
                return CommandResult.Continue;
            default:
                ctx.Msg("VISUALSTYLES: dùng L (List), C (Current), hoặc S (Set).");
                return CommandResult.Continue;
        }
    }

    public static CommandResult List(CommandContext ctx)
    {
        var cur = VsCurrentCommand.ResolveVisualStyle(ctx.Settings);
        // Built into a list once so the count in the header matches the lines printed below it.
        var styles = EnumerateStyles(ctx.Settings).ToList();
        ctx.Msg($"VISUALSTYLES L — {styles.Count} kiểu:");
        foreach (var s in styles)
        {
            // The match ignores case, so a stored current name that differs only in case still
            // gets the mark.
            var mark = string.Equals(s, cur, StringComparison.OrdinalIgnoreCase) ? " *" : "";
            ctx.Msg("  " + s + mark);
        }

        ctx.Msg($"  (* = hiện tại: {cur})");
        return CommandResult.Completed;
    }

    public static CommandResult Current(CommandContext ctx)
    {
        var cur = VsCurrentCommand.ResolveVisualStyle(ctx.Settings);
        ctx.Msg("VISUALSTYLES C — kiểu hiện tại: " + cur);
        return CommandResult.Completed;
    }

    public static CommandResult FinishSet(string input, CommandContext ctx)
    {
        var target = ResolveSetName(input);
        // Only empty input gives an empty target; the command stays open so the user can type the
        // name again.
        if (string.IsNullOrEmpty(target))
        {
            ctx.Msg("VISUALSTYLES S: cần tên kiểu hiển thị.");
            return CommandResult.Continue;
        }

        // The style is stored first and then recorded as a custom name if needed; the redraw
        // follows because the drawing area fills closed shapes by this style.
        ctx.Settings.VisualStyle = target;
        EnsureCustomListed(ctx.Settings, target);
        ctx.Msg($"VISUALSTYLES S: {target} — kiểu hiển thị hiện hành (vùng vẽ tô kín hình đóng "
            + "theo kiểu này).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string ResolveSetName(string input)
    {
        var trimmed = (input ?? "").Trim();
        if (trimmed.Length == 0)
            return "";
        // Input that TryParseInput recognizes becomes its canonical name; anything else is kept as
        // typed and becomes a custom style name.
        return VsCurrentCommand.TryParseInput(trimmed, out var canonical) ? canonical : trimmed;
    }

    /// <summary>
    /// Lazy sequence yielding the built-ins first, then the custom entries in stored order; a
    /// custom entry that matches a built-in or an earlier entry ignoring case is skipped.
    /// </summary>
    public static IEnumerable<string> EnumerateStyles(DraftingSettings settings)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in VsCurrentCommand.MvpStyles)
        {
            if (seen.Add(s))
                yield return s;
        }

        foreach (var raw in settings.VisualStyles)
        {
            var s = (raw ?? "").Trim();
            if (s.Length == 0)
                continue;
            if (seen.Add(s))
                yield return s;
        }
    }

    public static bool IsBuiltIn(string name) =>
        VsCurrentCommand.MvpStyles.Any(s =>
            string.Equals(s, name, StringComparison.OrdinalIgnoreCase));

    public static void EnsureCustomListed(DraftingSettings settings, string name)
    {
        name = (name ?? "").Trim();
        // Built-in names are never copied into the custom list, and a case-insensitive match
        // already in the list is left alone, so repeated Set calls add a name at most once.
        if (name.Length == 0 || IsBuiltIn(name))
            return;
        var list = settings.VisualStyles;
        if (list.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)))
            return;
        list.Add(name);
    }

    private static CommandResult NeedName(CommandContext ctx)
    {
        ctx.Msg("VISUALSTYLES S: cần tên kiểu hiển thị.");
        return CommandResult.Continue;
    }
}

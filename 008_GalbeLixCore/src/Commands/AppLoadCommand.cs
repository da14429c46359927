/*
 * Keeps a list of application path strings in the drafting settings and lets the user list, add or
 * remove entries; only the names are recorded and no code is loaded. Start resets the step and
 * reports the count. Each typed line then goes through OnText, either to HandleOption or, after a
 * bare U, to Unload. Load and Unload normalize their input, look it up with FindMatch, and change
 * the list that GetApps returns, creating that list on first use.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APPLOAD — danh sách ứng dụng đã nạp: hỏi tên/đường dẫn; L (liệt kê), U (gỡ), rỗng — liệt kê rồi kết thúc.
/// </summary>
public sealed class AppLoadCommand : CadCommandBase
{
    /// <summary>
    /// Which input the next line answers: Option for a command word or a path, UnloadName after a
    /// bare U has asked for the entry to remove.
    /// </summary>
    private Step _step = Step.Option;

    public override string Name => "APPLOAD";

    public override void Start(CommandContext ctx)
    {
        // Resetting here keeps a reused instance from starting in the unload prompt.
        _step = Step.Option;
        Prompt = "APPLOAD [L]ist / [U]nload / đường dẫn (.dll/.lsp):";
        ctx.Msg($"APPLOAD: {GetApps(ctx).Count} ứng dụng trong danh sách (chỉ ghi tên, chưa nạp mã vào chương trình).");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // A bare Enter while waiting for an unload name does not end the command; it repeats the
        // request and stays on this step.
        if (_step == Step.UnloadName)
        {
            ctx.Msg("APPLOAD U: cần tên hoặc đường dẫn ứng dụng cần gỡ.");
            return CommandResult.Continue;
        }

        return List(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        // Blank or null text is handled exactly like Enter.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        return _step == Step.UnloadName
            ? Unload(ctx, t)
            : HandleOption(t, ctx);
    }

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // The input is already trimmed, so any space found comes after the first word, and only
        // the first space splits it. For example, "U tools\my app.dll" gives head "U" and tail
        // "tools\my app.dll".
        int space = input.IndexOf(' ');
        string head;
        string? tail = null;
        if (space > 0)
        {
            head = input[..space].Trim();
            tail = input[(space + 1)..].Trim();
            if (tail.Length == 0) tail = null;
        }
        else
        {
            head = input;
        }

        switch (head.ToUpperInvariant())
        {
            case "L":
            case "LIST":
            case "?":
                return List(ctx);
            case "U":
            case "UNLOAD":
                // With a name after U, the entry is removed at once; otherwise the command waits
                // for the name on the next line.
                if (tail is not null) return Unload(ctx, tail);
                _step = Step.UnloadName;
                Prompt = "APPLOAD U — tên hoặc đường dẫn cần gỡ:";
                ctx.Msg("APPLOAD U: nhập tên file hoặc đường dẫn trong danh sách đã nạp.");
                return CommandResult.Continue;
            default:
                // Anything that is not a command word is taken as a path, and the whole input is
                // passed rather than just the head, so a path containing spaces stays intact.
                return Load(ctx, input);
        }
    }

    // =====================================================================
    // Logic
    // =====================================================================

    public static CommandResult List(CommandContext ctx)
    {
        var apps = GetApps(ctx);
        if (apps.Count == 0)
        {
            ctx.Msg("APPLOAD L: danh sách trống (nhập đường dẫn .dll/.lsp để ghi vào danh sách; chưa nạp mã vào chương trình).");
            return CommandResult.Completed;
        }

        ctx.Msg($"APPLOAD L — {apps.Count} ứng dụng đã nạp:");
        // The sort is only for display; the stored order is not changed.
        foreach (string p in apps.OrderBy(a => a, StringComparer.OrdinalIgnoreCase))
            ctx.Msg("  " + p);

        return CommandResult.Completed;
    }

    public static CommandResult Load(CommandContext ctx, string rawPath)
    {
        string path = SaveAsCommand.NormalizePath(rawPath ?? "");
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("APPLOAD: cần đường dẫn ứng dụng (.dll / .lsp / bất kỳ).");
            return CommandResult.Continue;
        }

        var apps = GetApps(ctx);
        // FindMatch also matches by file name, so "D:\b\tool.dll" counts as a duplicate when
        // "C:\a\tool.dll" is already listed.
        string? existing = FindMatch(apps, path);
        if (existing is not null)
        {
            ctx.Msg($"APPLOAD: '{existing}' đã có trong danh sách (không nạp trùng).");
            return CommandResult.Completed;
        }

        apps.Add(path);
        ctx.Msg($"APPLOAD: đã ghi '{path}' vào danh sách (chưa nạp mã vào chương trình).");
        return CommandResult.Completed;
    }

    public static CommandResult Unload(CommandContext ctx, string rawName)
    {
        string name = SaveAsCommand.NormalizePath(rawName ?? "");
        if (string.IsNullOrWhiteSpace(name))
        {
            ctx.Msg("APPLOAD U: cần tên hoặc đường dẫn ứng dụng cần gỡ.");
            return CommandResult.Continue;
        }

        var apps = GetApps(ctx);
        string? match = FindMatch(apps, name);
        if (match is null)
        {
            ctx.Msg($"APPLOAD U: không tìm thấy '{name}' trong danh sách đã nạp.");
            // An unknown name leaves the list untouched and returns Continue instead of Completed.
            return CommandResult.Continue;
        }

        apps.Remove(match);
        ctx.Msg($"APPLOAD U: đã gỡ '{match}'.");
        return CommandResult.Completed;
    }

    public static List<string> GetApps(CommandContext ctx)
    {
        DraftingSettings s = ctx.Settings;
        // Creates the list on first use, so callers always get a non-null list to add to or remove
        // from.
        s.LoadedApps ??= new List<string>();
        return ctx.Settings.LoadedApps!;
    }

    /// <summary>So khớp: toàn bộ đường dẫn (không phân biệt hoa thường) hoặc chỉ tên file.</summary>
    public static string? FindMatch(IReadOnlyList<string> apps, string nameOrPath)
    {
        // Matching runs in two passes: first a case-insensitive comparison of the whole string,
        // then of file names only. In each pass the first listed entry that matches wins.
        if (apps.Count == 0 || string.IsNullOrWhiteSpace(nameOrPath)) return null;
        string key = nameOrPath.Trim();

        foreach (string p in apps)
        {
            if (string.Equals(p, key, StringComparison.OrdinalIgnoreCase))
                return p;
        }

        string keyFile;
        // If Path.GetFileName throws, the raw string is used as the file name instead.
        try { keyFile = System.IO.Path.GetFileName(key); }
        catch { keyFile = key; }

        // A key that ends in a separator has no file name and so matches nothing in the second
        // pass.
        if (string.IsNullOrEmpty(keyFile)) return null;

        foreach (string p in apps)
        {
            string file;
            try { file = System.IO.Path.GetFileName(p); }
            catch { file = p; }
            if (string.Equals(file, keyFile, StringComparison.OrdinalIgnoreCase))
                return p;
        }

        return null;
    }

    public static bool IsLoaded(CommandContext ctx, string nameOrPath)
        => FindMatch(GetApps(ctx), nameOrPath) is not null;

    private enum Step
    {
        Option,
        UnloadName
    }
}

using System;
using System.Collections.Generic;
using System.IO;

namespace GalbeLix.Core.Commands;

/// <summary>
/// NETLOAD — ghi duong dan '.dll' vao danh sach Settings.LoadedNetAssemblies, chua nap ma vao phien.
/// </summary>
public sealed class NetLoadCommand : CadCommandBase
{
    public override string Name => "NETLOAD";

    public override void Start(CommandContext ctx)
    {
        Prompt = "NETLOAD — đường dẫn assembly (.dll):";
        // Reading the list here creates it when null, so later lookups and adds can assume a
        // non-null list.
        ctx.Msg($"NETLOAD: {GetAssemblies(ctx).Count} assembly trong danh sách (chỉ ghi tên, chưa nạp mã vào chương trình).");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("NETLOAD: cần đường dẫn file .dll.");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Blank or whitespace-only input is treated like bare Enter: it prompts again and does not
        // end the command.
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);
        return Load(ctx, raw);
    }

    /// <summary>Chi chap '.dll'; da co trong danh sach tra Completed, rong / sai duoi tra 'Continue'.</summary>
    public static CommandResult Load(CommandContext ctx, string rawPath)
    {
        // Normalisation runs before the extension check and the duplicate lookup, so both see the
        // same form that gets stored.
        var path = SaveAsCommand.NormalizePath(rawPath ?? "");
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("NETLOAD: cần đường dẫn file .dll.");
            return CommandResult.Continue;
        }
        string ext;
        // Any exception from Path.GetExtension becomes an empty extension, which then fails the
        // ".dll" check below rather than escaping the command.
        try { ext = Path.GetExtension(path); }
        catch { ext = ""; }
        if (!string.Equals(ext, ".dll", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Msg("NETLOAD: chỉ chấp nhận file .dll (nhận được '" + ext + "' — từ chối).");
            return CommandResult.Continue;
        }
        var list = GetAssemblies(ctx);
        var match = FindMatch(list, path);
        // A duplicate still returns Completed, so entering an already listed path ends the command
        // the same way as a new one.
        if (match is not null)
        {
            ctx.Msg("NETLOAD: '" + match + "' đã có trong danh sách (không nạp trùng).");
            return CommandResult.Completed;
        }
        // Only the path string is recorded; no assembly is loaded here.
        list.Add(path);
        ctx.Msg("NETLOAD: đã ghi '" + path + "' vào danh sách (chưa nạp mã vào chương trình).");
        return CommandResult.Completed;
    }

    /// <summary>Danh sach assembly da ghi — tao moi khi chua co.</summary>
    public static List<string> GetAssemblies(CommandContext ctx)
    {
        var s = ctx.Settings;
        // Lazily creates the list on the settings object, so callers always get the live list and
        // additions persist there.
        s.LoadedNetAssemblies ??= new List<string>();
        return ctx.Settings.LoadedNetAssemblies;
    }

    /// <summary>Tim muc khop — truoc theo duong dan day du, sau theo ten file (<see cref="StringComparison.OrdinalIgnoreCase"/>). Danh sach rong hoac ten rong tra null.</summary>
    public static string? FindMatch(IReadOnlyList<string> assemblies, string nameOrPath)
    {
        if (assemblies.Count == 0 || string.IsNullOrWhiteSpace(nameOrPath)) return null;
        var trimmed = nameOrPath.Trim();
        // A full-path match wins first; only when none matches is a file-name match tried, so
        // "a\\X.dll" and "b\\x.dll" count as the same entry.
        foreach (var item in assemblies)
            if (string.Equals(item, trimmed, StringComparison.OrdinalIgnoreCase))
                return item;
        string fileName;
        try { fileName = Path.GetFileName(trimmed); }
        catch { fileName = trimmed; }
        // A path ending in a separator yields an empty file name; that returns null instead of
        // matching entries with no file name.
        if (string.IsNullOrEmpty(fileName)) return null;
        foreach (var item in assemblies)
        {
            string itemFile;
            try { itemFile = Path.GetFileName(item); }
            catch { itemFile = item; }
            if (string.Equals(itemFile, fileName, StringComparison.OrdinalIgnoreCase))
                return item;
        }
        return null;
    }

    /// <summary>Co muc khop voi <paramref name="nameOrPath"/> trong danh sach khong.</summary>
    public static bool IsLoaded(CommandContext ctx, string nameOrPath) => FindMatch(GetAssemblies(ctx), nameOrPath) is not null;
}

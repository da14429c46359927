/*
 * Drives SECURITYOPTIONS as a small state machine over Step. At the top-level Option step, input
 * is split into an option word and an optional argument. An option typed without its argument
 * moves _step to a sub-step, and the next text line is taken as that argument. The command stores
 * a macro level from 0 to 3 and edits the TrustedPaths list, both in place on the shared settings
 * object. Every list access goes through GetTrustedPaths, which creates the list when it is null.
 * FindMatch resolves entries for both Add and Remove: Add matches by whole path only, and Remove
 * also matches by last name.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;
using System.IO;

namespace GalbeLix.Core.Commands;

/// <summary>Quản lý SECURITYOPTIONS: mức macro 0–3 (chỉ lưu, chưa chặn macro) và danh sách tin cậy memory.</summary>
public sealed class SecurityOptionsCommand : CadCommandBase
{
    /// <summary>
    /// Which kind of input the next text line is. Apart from the reset in Start, it changes only
    /// when an option arrives without its argument, and it stays put after a rejected value so the
    /// user can retry.
    /// </summary>
    private Step _step = Step.Option;

    public override string Name => "SECURITYOPTIONS";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Option;
        Prompt = "SECURITYOPTIONS [M]acro / [S]how / [L]ist trusted / [A]dd / [R]emove:";
        var level = ctx.Settings.SecurityMacroLevel;
        var trusted = GetTrustedPaths(ctx).Count;
        ctx.Msg($"SECURITYOPTIONS hiện tại: mức macro {FormatMacroLevel(level)}; {trusted} đường dẫn tin cậy (chỉ lưu, chưa chặn macro nào).");
    }

    /// <summary>
    /// In a sub-step, Enter asks again for the missing value and keeps the command open; at the
    /// Option step it shows the status and completes.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) =>
        _step switch
        {
            Step.MacroLevel => PromptNeedMacroLevel(ctx),
            Step.AddPath => PromptNeedAddPath(ctx),
            Step.RemovePath => PromptNeedRemovePath(ctx),
            _ => Show(ctx)
        };

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return _step switch
        {
            Step.MacroLevel => ApplyMacroLevel(raw, ctx),
            Step.AddPath => Add(ctx, raw),
            Step.RemovePath => Remove(ctx, raw),
            _ => HandleOption(raw, ctx)
        };
    }

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // Splits at the first space, so "A C:\Tools" gives option "A" and argument "C:\Tools" and
        // one line can carry both; an argument that is blank after trimming counts as none.
        var idx = input.IndexOf(' ');
        string opt;
        string? rest = null;
        if (idx > 0)
        {
            opt = input[..idx].Trim();
            rest = input[(idx + 1)..].Trim();
            if (rest.Length == 0)
                rest = null;
        }
        else
        {
            opt = input;
        }

        switch (opt.ToUpperInvariant())
        {
            case "MACRO":
            case "M":
                if (rest != null)
                    return ApplyMacroLevel(rest, ctx);
                _step = Step.MacroLevel;
                Prompt = "SECURITYOPTIONS M — mức macro (0–3):";
                ctx.Msg("SECURITYOPTIONS M: nhập 0–3 (0=tắt, 1=chỉ đã ký, 2=cảnh báo, 3=cho phép tất cả).");
                return CommandResult.Continue;

            case "SHOW":
            case "STATUS":
            case "S":
                return Show(ctx);

            case "LIST":
            case "LOAD":
            case "?":
            case "L":
                return ListTrusted(ctx);

            case "ADD":
            case "A":
                if (rest != null)
                    return Add(ctx, rest);
                _step = Step.AddPath;
                Prompt = "SECURITYOPTIONS A — đường dẫn tin cậy:";
                ctx.Msg("SECURITYOPTIONS A: nhập thư mục/đường dẫn tin cậy.");
                return CommandResult.Continue;

            case "REMOVE":
            case "REM":
            case "R":
                if (rest != null)
                    return Remove(ctx, rest);
                _step = Step.RemovePath;
                Prompt = "SECURITYOPTIONS R — đường dẫn cần gỡ:";
                ctx.Msg("SECURITYOPTIONS R: nhập đường dẫn trong danh sách tin cậy.");
                return CommandResult.Continue;

            default:
                // A bare number is taken as a macro level, so "2" alone sets level 2. An
                // out-of-range number such as "5" fails TryParseMacroLevel and gets this general
                // usage message, not the range message.
                if (TryParseMacroLevel(opt, out var level))
                    return SetMacroLevel(level, ctx);

                ctx.Msg("SECURITYOPTIONS: dùng M/S/L/A/R hoặc mức macro 0–3.");
                return CommandResult.Continue;
        }
    }

    /// <summary>Hiển thị mức macro và danh sách tin cậy.</summary>
    public static CommandResult Show(CommandContext ctx)
    {
        var level = ctx.Settings.SecurityMacroLevel;
        var trusted = GetTrustedPaths(ctx);
        ctx.Msg($"SECURITYOPTIONS S: mức macro {FormatMacroLevel(level)}; {trusted.Count} đường dẫn tin cậy.");
        if (trusted.Count > 0)
        {
            // Sorting is for display only; OrderBy builds a new sequence and leaves the stored
            // list in insertion order.
            foreach (var p in trusted.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                ctx.Msg("  " + p);
        }
        return CommandResult.Completed;
    }

    /// <summary>Liệt kê danh sách tin cậy (không áp dụng).</summary>
    public static CommandResult ListTrusted(CommandContext ctx)
    {
        var trusted = GetTrustedPaths(ctx);
        if (trusted.Count == 0)
        {
            ctx.Msg("SECURITYOPTIONS L: chưa có đường dẫn tin cậy (dùng A để thêm).");
            return CommandResult.Completed;
        }

        ctx.Msg($"SECURITYOPTIONS L — {trusted.Count} đường dẫn tin cậy:");
        foreach (var p in trusted.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            ctx.Msg("  " + p);
        return CommandResult.Completed;
    }

    public static CommandResult ApplyMacroLevel(string input, CommandContext ctx)
    {
        if (!TryParseMacroLevel(input, out var level))
        {
            ctx.Msg("SECURITYOPTIONS M: nhập số nguyên (0–3).");
            return CommandResult.Continue;
        }

        return SetMacroLevel(level, ctx);
    }

    public static CommandResult SetMacroLevel(int level, CommandContext ctx)
    {
        if (!IsValidMacroLevel(level))
        {
            ctx.Msg("SECURITYOPTIONS M: giá trị phải từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.SecurityMacroLevel = level;
        ctx.Msg("SECURITYOPTIONS M: mức macro " + FormatMacroLevel(level) + " (chỉ lưu, chưa chặn macro nào).");
        return CommandResult.Completed;
    }

    public static CommandResult Add(CommandContext ctx, string rawPath)
    {
        // The input goes through SaveAsCommand.NormalizePath before any check, so the list stores
        // that result rather than the raw text.
        var path = SaveAsCommand.NormalizePath(rawPath ?? "");
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SECURITYOPTIONS A: cần đường dẫn tin cậy.");
            return CommandResult.Continue;
        }

        var trusted = GetTrustedPaths(ctx);
        // Duplicate detection compares whole paths, so folders that only share a last name are
        // distinct entries.
        var existing = FindMatch(trusted, path, byName: false);
        // A duplicate is reported using the entry as stored, the list is left unchanged, and the
        // command still completes.
        if (existing != null)
        {
            ctx.Msg($"SECURITYOPTIONS A: '{existing}' đã có trong danh sách tin cậy.");
            return CommandResult.Completed;
        }

        // GetTrustedPaths returns the list instance held in settings, so this Add updates settings
        // directly.
        trusted.Add(path);
        ctx.Msg($"SECURITYOPTIONS A: đã thêm '{path}' vào danh sách tin cậy.");
        return CommandResult.Completed;
    }

    public static CommandResult Remove(CommandContext ctx, string rawPath)
    {
        var path = SaveAsCommand.NormalizePath(rawPath ?? "");
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SECURITYOPTIONS R: cần đường dẫn cần gỡ.");
            return CommandResult.Continue;
        }

        var trusted = GetTrustedPaths(ctx);
        // Removal also accepts a bare folder or file name; the first entry whose name matches is
        // removed, even if several share it. A full path must match an entry as a whole.
        var rawTrimmed = (rawPath ?? "").Trim().TrimEnd('\\', '/');
        // Bare-name detection uses the raw text rather than the normalized path. "Tools\" loses
        // its trailing separator and counts as a name, while "C:\Tools" contains ':' and '\' and
        // must match a whole entry.
        var isBareName = rawTrimmed.IndexOfAny(new[] { '\\', '/', ':' }) < 0;
        var match = FindMatch(trusted, path, byName: isBareName);
        if (match == null)
        {
            ctx.Msg($"SECURITYOPTIONS R: không tìm thấy '{path}' trong danh sách tin cậy.");
            return CommandResult.Continue;
        }

        // match is the stored string itself, so List.Remove finds that exact entry.
        trusted.Remove(match);
        ctx.Msg($"SECURITYOPTIONS R: đã gỡ '{match}'.");
        return CommandResult.Completed;
    }

    public static List<string> GetTrustedPaths(CommandContext ctx)
    {
        var settings = ctx.Settings;
        // Creates an empty list on first use, so callers can count or add without a null check.
        settings.TrustedPaths ??= new List<string>();
        return ctx.Settings.TrustedPaths;
    }

    public static bool IsValidMacroLevel(int level) => level >= 0 && level <= 3;

    public static bool TryParseMacroLevel(string input, out int level)
    {
        level = 0;
        var t = (input ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return false;

        // Invariant culture is tried first and current culture only if that fails. A number
        // outside 0–3, such as "4", still parses, but the method returns false with level left at
        // 4.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out level) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out level))
            return false;

        return IsValidMacroLevel(level);
    }

    public static string FormatMacroLevel(int level) => level switch
    {
        0 => "0 (tắt tất cả macro)",
        1 => "1 (chỉ macro đã ký số)",
        2 => "2 (cảnh báo khi chạy macro)",
        3 => "3 (cho phép tất cả macro)",
        _ => level.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Returns the first entry, in list order, that matches nameOrPath, or null when none does. The
    /// whole-path pass ignores case and trailing slashes on both sides, so a stored "C:\Tools\"
    /// matches "c:\tools". The name pass runs only when byName is true, the default, and compares
    /// last path segments, so "Tools" matches "D:\CAD\Tools".
    /// </summary>
    public static string? FindMatch(IReadOnlyList<string> paths, string nameOrPath, bool byName = true)
    {
        if (paths.Count == 0 || string.IsNullOrWhiteSpace(nameOrPath))
            return null;

        var query = nameOrPath.Trim().TrimEnd('\\', '/');
        foreach (var item in paths)
        {
            if (string.Equals((item ?? "").TrimEnd('\\', '/'), query, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item, nameOrPath.Trim(), StringComparison.OrdinalIgnoreCase))
                return item;
        }
        // byName false stops at whole paths, so folders that only share a last name stay distinct.
        if (!byName)
            return null;

        string queryName;
        try
        {
            // Path.GetFileName gives the last segment. When that is empty, DirectoryInfo.Name is
            // tried, and if either call throws, the whole query serves as the name.
            queryName = Path.GetFileName(query);
            if (string.IsNullOrEmpty(queryName))
                queryName = new DirectoryInfo(query).Name;
        }
        catch
        {
            queryName = query;
        }

        if (string.IsNullOrEmpty(queryName))
            return null;

        // Each entry is reduced to its last segment the same way as the query, keeping the whole
        // entry as its name when that step throws.
        foreach (var item in paths)
        {
            string itemName;
            try
            {
                var trimmed = (item ?? "").TrimEnd('\\', '/');
                itemName = Path.GetFileName(trimmed);
                if (string.IsNullOrEmpty(itemName))
                    itemName = new DirectoryInfo(trimmed).Name;
            }
            catch
            {
                itemName = item;
            }

            if (string.Equals(itemName, queryName, StringComparison.OrdinalIgnoreCase))
                return item;
        }

        return null;
    }

    private static CommandResult PromptNeedMacroLevel(CommandContext ctx)
    {
        ctx.Msg("SECURITYOPTIONS M: cần mức macro (0–3).");
        return CommandResult.Continue;
    }

    private static CommandResult PromptNeedAddPath(CommandContext ctx)
    {
        ctx.Msg("SECURITYOPTIONS A: cần đường dẫn tin cậy.");
        return CommandResult.Continue;
    }

    private static CommandResult PromptNeedRemovePath(CommandContext ctx)
    {
        ctx.Msg("SECURITYOPTIONS R: cần đường dẫn cần gỡ.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Option is the top-level menu; each of the other three waits for the single argument of the
    /// option that set it.
    /// </summary>
    private enum Step
    {
        Option,
        MacroLevel,
        AddPath,
        RemovePath
    }
}

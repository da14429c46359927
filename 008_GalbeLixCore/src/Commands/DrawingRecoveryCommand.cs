/*
 * Lists files found in a recovery folder and opens one of them, driven by typed text through
 * Start, OnEnter and OnText. The folder comes from settings or from a fixed path under the system
 * temp directory. Every listing or open scans the folder again, so the 1-based numbers printed by
 * List hold only while the folder's files stay the same. A selection is resolved by index, exact
 * name or path, or a unique partial name, and a JSON-bearing autosave stub is first copied to a
 * project-named file beside it. Recovery goes through RecoverAllCommand.TryRecoverFile, and the
 * file is loaded into the session only after that succeeds and a loader callback is present.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// DRAWINGRECOVERY / L / O — liệt kê và mở/khôi phục file từ thư mục recovery (autosave).
/// </summary>
public sealed class DrawingRecoveryCommand : CadCommandBase
{
    public override string Name => "DRAWINGRECOVERY";

    private enum Step
    {
        Option,
        Select,
    }

    /// <summary>
    /// Option means the next text is a verb such as L or O, or a direct selection, while Select
    /// means the text is read only as an index or file name; Start resets this to Option and only
    /// BeginOrOpen moves it to Select.
    /// </summary>
    private Step _step;

    public override void Start(CommandContext ctx)
    {
        _step = Step.Option;
        // The folder is scanned here only to report the count; nothing is cached, and later steps
        // scan it again.
        var folder = ResolveRecoveryFolder(ctx.Settings);
        var items = EnumerateRecoverable(folder);
        Prompt = "DRAWINGRECOVERY [L]ist / [O]pen:";
        ctx.Msg($"DRAWINGRECOVERY: {items.Count} file phục hồi — {folder} (Enter = liệt kê).");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // In Select state an empty Enter does not list the files; it repeats the request and keeps
        // the command running.
        if (_step == Step.Select)
        {
            ctx.Msg("DRAWINGRECOVERY O: nhập chỉ số hoặc tên file.");
            return CommandResult.Continue;
        }

        return List(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var option = (text ?? "").Trim();
        // Blank or whitespace-only text behaves exactly like pressing Enter, so its effect depends
        // on the current step.
        if (string.IsNullOrEmpty(option)) return OnEnter(ctx);

        if (_step == Step.Select)
            return OpenSelected(ctx, option);

        return HandleOption(option, ctx);
    }

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // The input splits at the first space, so 'O 2' or 'OPEN name.json' carries the selector
        // on the same line; a selector typed after a non-verb, as in '2 x', is ignored.
        var space = input.IndexOf(' ');
        string verb;
        string? rest = null;
        if (space > 0)
        {
            verb = input[..space].Trim();
            rest = input[(space + 1)..].Trim();
            // Blanks after the verb count as no selector, so 'O ' leads to the Select prompt
            // instead of a failed lookup.
            if (rest.Length == 0) rest = null;
        }
        else
        {
            verb = input;
        }

        switch (verb.ToUpperInvariant())
        {
            case "L":
            case "LIST":
            case "?":
                return List(ctx);

            case "O":
            case "OPEN":
            case "RECOVER":
                return BeginOrOpen(rest, ctx);
        }

        // An unknown verb that looks like an index or file name is opened directly, so typing '2'
        // in Option state opens the second listed entry without needing O.
        if (LooksLikeSelection(verb))
            return OpenSelected(ctx, verb);

        ctx.Msg("DRAWINGRECOVERY: dùng L (liệt kê) hoặc O (mở/khôi phục).");
        return CommandResult.Continue;
    }

    private CommandResult BeginOrOpen(string? rest, CommandContext ctx)
    {
        // When a selector is given, the file opens at once and the step stays Option; otherwise
        // the step switches to Select and the next text line is read as the selector.
        if (rest is not null)
            return OpenSelected(ctx, rest);

        _step = Step.Select;
        Prompt = "DRAWINGRECOVERY O — chỉ số hoặc tên file:";
        ctx.Msg("DRAWINGRECOVERY O: nhập chỉ số (1-based) hoặc tên file.");
        return CommandResult.Continue;
    }

    public static string ResolveRecoveryFolder(Drafting.DraftingSettings settings)
    {
        // A configured folder is trimmed and made absolute against the current directory;
        // otherwise a fixed subfolder of the user temp path is used.
        if (!string.IsNullOrWhiteSpace(settings.RecoveryFolder))
            return Path.GetFullPath(settings.RecoveryFolder.Trim());

        return Path.Combine(Path.GetTempPath(), "ZalleTia", "Recovery");
    }

    public static IReadOnlyList<RecoverableEntry> EnumerateRecoverable(string folder)
    {
        // A blank or missing folder yields an empty list rather than an exception, which callers
        // report as "nothing to recover".
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return Array.Empty<RecoverableEntry>();

        // "*.json" also matches "*.zalletia.json" files; the set keeps the first pattern's kind, so
        // order of the AddPattern calls decides Project vs Json.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<RecoverableEntry>();

        void AddPattern(string pattern, RecoverableKind kind)
        {
            foreach (var full in Directory.GetFiles(folder, pattern))
            {
                if (!seen.Add(full)) continue;
                var fi = new FileInfo(full);
                list.Add(new RecoverableEntry(full, fi.Name, fi.LastWriteTimeUtc, kind));
            }
        }

        AddPattern("*.zalletia.json", RecoverableKind.Project);
        AddPattern("*.json", RecoverableKind.Json);
        AddPattern("*.sv$", RecoverableKind.AutosaveStub);

        // Entries are ordered newest first, and equal write times fall back to case-insensitive
        // name order, so the numbering that List prints and TryResolveEntry accepts is
        // deterministic for an unchanged folder.
        return list
            .OrderByDescending(e => e.LastWriteUtc)
            .ThenBy(e => e.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static CommandResult List(CommandContext ctx)
    {
        var folder = ResolveRecoveryFolder(ctx.Settings);
        // Every outcome of List returns Completed, including a missing folder or an empty one, so
        // listing always ends the command.
        if (!Directory.Exists(folder))
        {
            ctx.Msg("DRAWINGRECOVERY L: thư mục recovery không tồn tại — " + folder);
            return CommandResult.Completed;
        }

        var entries = EnumerateRecoverable(folder);
        if (entries.Count == 0)
        {
            ctx.Msg("DRAWINGRECOVERY L: không có file phục hồi được trong " + folder);
            return CommandResult.Completed;
        }

        ctx.Msg($"DRAWINGRECOVERY L — {entries.Count} file ({folder}):");
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // Write times are stored in UTC and shown in local time to the second.
            var when = e.LastWriteUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            // Numbering starts at 1 to match the index form that TryResolveEntry accepts.
            ctx.Msg($"  {i + 1}. {e.FileName} | {when} | {FormatKind(e.Kind)}");
        }

        return CommandResult.Completed;
    }

    public static CommandResult OpenSelected(CommandContext ctx, string rawSelector)
    {
        var selector = (rawSelector ?? "").Trim();
        // An empty selector returns Continue so the user can retype, whereas a missing folder or
        // an empty listing below ends the command.
        if (string.IsNullOrEmpty(selector))
        {
            ctx.Msg("DRAWINGRECOVERY O: nhập chỉ số hoặc tên file.");
            return CommandResult.Continue;
        }

        var folder = ResolveRecoveryFolder(ctx.Settings);
        if (!Directory.Exists(folder))
        {
            ctx.Msg("DRAWINGRECOVERY O: thư mục recovery không tồn tại — " + folder);
            return CommandResult.Completed;
        }

        var entries = EnumerateRecoverable(folder);
        if (entries.Count == 0)
        {
            ctx.Msg("DRAWINGRECOVERY O: không có file phục hồi được.");
            return CommandResult.Completed;
        }

        // A selector that matches nothing keeps the command running and shows the valid range, for
        // example 1–3 when three entries exist.
        if (!TryResolveEntry(entries, selector, out var entry) || entry is null)
        {
            ctx.Msg($"DRAWINGRECOVERY O: không tìm thấy '{selector}' (chỉ số 1–{entries.Count} hoặc tên file).");
            return CommandResult.Continue;
        }

        return RecoverAndOpen(ctx, entry);
    }

    internal static CommandResult RecoverAndOpen(CommandContext ctx, RecoverableEntry entry)
    {
        var sourcePath = entry.FullPath;

        // A stub is promoted unless SaveAsCommand.IsZalleTiaJsonPath already accepts its path; the
        // promoted copy, not the stub, is what gets recovered and opened.
        if (entry.Kind == RecoverableKind.AutosaveStub && !SaveAsCommand.IsZalleTiaJsonPath(sourcePath))
        {
            var promoted = TryPromoteStub(entry.FullPath);
            if (promoted is null)
            {
                ctx.Msg("DRAWINGRECOVERY O: stub autosave '" + entry.FileName + "' không mở được như project.");
                return CommandResult.Completed;
            }

            sourcePath = promoted;
            ctx.Msg("DRAWINGRECOVERY O: đã chuyển stub → " + Path.GetFileName(sourcePath));
        }

        // Both the loader and the saver callbacks must be present before recovery is attempted; if
        // either is missing the command ends with a message, although a promoted stub copy may
        // already have been written.
        if (ctx.LoadProjectDocument is null)
        {
            ctx.Msg("DRAWINGRECOVERY O: không có project loader (App chưa wire).");
            return CommandResult.Completed;
        }

        if (ctx.SaveProjectDocument is null)
        {
            ctx.Msg("DRAWINGRECOVERY O: không có project saver (App chưa wire).");
            return CommandResult.Completed;
        }

        // The error text is appended only when it is non-empty, so a failure without details shows
        // just the file name.
        if (!RecoverAllCommand.TryRecoverFile(ctx, sourcePath, out var error))
        {
            ctx.Msg("DRAWINGRECOVERY O: lỗi khôi phục — " + entry.FileName
                + (string.IsNullOrEmpty(error) ? "" : ": " + error));
            return CommandResult.Completed;
        }

        ctx.Msg("DRAWINGRECOVERY O: đã khôi phục " + Path.GetFileName(sourcePath));

        // Recovery has already succeeded at this point, so without LoadProject the file stays
        // recovered on disk but is not opened.
        if (ctx.LoadProject is null)
        {
            ctx.Msg("DRAWINGRECOVERY O: đã khôi phục (App chưa wire LoadProject — chưa mở vào session).");
            return CommandResult.Completed;
        }

        // Exceptions from the loader are reported rather than rethrown and the command still
        // completes; a redraw is requested only after a successful load.
        try
        {
            ctx.LoadProject.Invoke(sourcePath);
            ctx.Msg("DRAWINGRECOVERY O: đã mở " + sourcePath);
            ctx.RequestRedraw?.Invoke();
        }
        catch (Exception ex)
        {
            ctx.Msg("DRAWINGRECOVERY O: mở file thất bại — " + ex.Message);
        }

        return CommandResult.Completed;
    }

    /// <summary>
    /// Stub autosave có nội dung JSON — thử copy thành file .zalletia.json cùng thư mục.
    /// </summary>
    internal static string? TryPromoteStub(string stubPath)
    {
        // Any I/O or path failure becomes null, which RecoverAndOpen reports as a stub that cannot
        // be opened.
        try
        {
            if (!File.Exists(stubPath)) return null;
            var text = File.ReadAllText(stubPath);
            // After leading whitespace the content must start with '{' or '['; this is a quick
            // shape check, not a JSON parse.
            if (text.TrimStart().Length == 0) return null;
            if (text.TrimStart()[0] != '{' && text.TrimStart()[0] != '[')
                return null;

            // For example, 'drawing.sv$' gives the base 'drawing', and 'drawing.sv.sv$' also ends
            // up as 'drawing' after the extra '.sv' is cut; the target is that base plus the
            // project suffix in the same folder.
            var baseName = Path.GetFileNameWithoutExtension(stubPath);
            if (baseName.EndsWith(".sv", StringComparison.OrdinalIgnoreCase))
                baseName = baseName[..^3];
            // A file named just '.sv$' leaves an empty base, so a fixed fallback name is used
            // instead.
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "recovered";

            var dir = Path.GetDirectoryName(stubPath)!;
            var target = Path.Combine(dir, baseName + ".zalletia.json");
            // overwrite: true replaces any earlier promoted copy that has the same name.
            File.Copy(stubPath, target, overwrite: true);
            return target;
        }
        catch
        {
            return null;
        }
    }

    internal static bool TryResolveEntry(
        IReadOnlyList<RecoverableEntry> entries,
        string selector,
        out RecoverableEntry? entry)
    {
        entry = null;

        // The index is tried first: a number within 1..Count picks by position, while an
        // out-of-range number falls through to name matching.
        if (int.TryParse(selector, out var idx) && idx >= 1 && idx <= entries.Count)
        {
            entry = entries[idx - 1];
            return true;
        }

        foreach (var e in entries)
        {
            // An exact file name or full path matches, ignoring case, and the first match in list
            // order wins.
            if (e.FileName.Equals(selector, StringComparison.OrdinalIgnoreCase)
                || e.FullPath.Equals(selector, StringComparison.OrdinalIgnoreCase))
            {
                entry = e;
                return true;
            }
        }

        // A substring match counts only when exactly one entry contains the selector, so 'plan'
        // against 'plan.json' and 'plan.sv$' is ambiguous and fails.
        var partial = entries
            .Where(e => e.FileName.Contains(selector, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (partial.Count == 1)
        {
            entry = partial[0];
            return true;
        }

        return false;
    }

    private static bool LooksLikeSelection(string option)
    {
        // Any integer, or any text containing a dot or ending in '$', is treated as an index or
        // file name rather than as an unknown verb.
        if (int.TryParse(option, out _)) return true;
        return option.Contains('.', StringComparison.Ordinal)
               || option.EndsWith("$", StringComparison.Ordinal)
               || option.Contains(".zalletia", StringComparison.OrdinalIgnoreCase)
               || option.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
               || option.EndsWith(".sv$", StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatKind(RecoverableKind kind) =>
        kind switch
        {
            RecoverableKind.Project => "project",
            RecoverableKind.Json => "json",
            RecoverableKind.AutosaveStub => "sv$ stub",
            _ => "file",
        };

    public enum RecoverableKind
    {
        Project,
        Json,
        AutosaveStub,
    }

    /// <summary>
    /// Each entry records the full path, the name that is shown and matched, the UTC write time
    /// used for ordering, and the kind taken from the first scan pattern that matched it.
    /// </summary>
    public sealed record RecoverableEntry(
        string FullPath,
        string FileName,
        DateTime LastWriteUtc,
        RecoverableKind Kind);
}

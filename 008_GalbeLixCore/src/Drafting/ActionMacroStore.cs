/*
 * Persists named action macros as one indented JSON file per macro under RootDirectory, and
 * remembers the current macro's name in a .current file there. Save validates the name, writes the
 * file and makes that macro current, while Delete and Rename keep that name in step, compared
 * without regard to case. Exists validates the name before any file check, so TryLoad, Delete and
 * Rename return false for bad names instead of touching files.
 */
using System.Text.Json;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Thư mục action macro của người dùng (mặc định %AppData%/ZalleTia/actions): mỗi macro một tệp JSON, macro
/// hiện hành ghi trong tệp <c>.current</c> — cùng cách với <see cref="WorkspaceStore"/>.
/// </summary>
public sealed class ActionMacroStore
{
    public string RootDirectory { get; }

    public ActionMacroStore(string? rootDirectory = null)
    {
        RootDirectory = rootDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalleTia", "actions");
    }

    private string CurrentNamePath => Path.Combine(RootDirectory, ".current");

    public string CurrentName
    {
        // Returns the trimmed stored name, or an empty string when no macro was ever made current;
        // the name is not checked against existing files.
        get => File.Exists(CurrentNamePath) ? File.ReadAllText(CurrentNamePath).Trim() : "";
        set
        {
            Directory.CreateDirectory(RootDirectory);
            File.WriteAllText(CurrentNamePath, value.Trim());
        }
    }

    /// <summary>Tên macro dùng luôn làm tên lệnh: chỉ chữ, số, '_' và '-'.</summary>
    public static bool IsValidName(string? name)
        => !string.IsNullOrWhiteSpace(name) && name.All(c => char.IsLetterOrDigit(c) || c is '_' or '-');

    public string MacroPath(string name) => Path.Combine(RootDirectory, name.Trim() + ".json");

    /// <summary>
    /// Trims before validating, so " wall " passes and maps to wall.json through MacroPath's own
    /// trim.
    /// </summary>
    public bool Exists(string name) => IsValidName(name?.Trim()) && File.Exists(MacroPath(name!));

    public void Save(ActionMacro macro)
    {
        if (!IsValidName(macro.Name)) throw new ArgumentException("Tên macro không hợp lệ.", nameof(macro));
        Directory.CreateDirectory(RootDirectory);
        File.WriteAllText(MacroPath(macro.Name), JsonSerializer.Serialize(macro, new JsonSerializerOptions { WriteIndented = true }));
        CurrentName = macro.Name;
    }

    public bool TryLoad(string name, out ActionMacro macro)
    {
        macro = new ActionMacro();
        if (!Exists(name)) return false;
        var doc = JsonSerializer.Deserialize<ActionMacro>(File.ReadAllText(MacroPath(name)));
        if (doc is null) return false;
        // The Name read from the file is replaced by the requested name, so a stale Name field
        // inside the JSON never wins.
        doc.Name = name.Trim();
        macro = doc;
        return true;
    }

    public IReadOnlyList<string> ListNames()
    {
        if (!Directory.Exists(RootDirectory)) return Array.Empty<string>();
        // Files whose base name would not pass as a command name are skipped, keeping the list in
        // line with what TryLoad accepts.
        return Directory.EnumerateFiles(RootDirectory, "*.json")
            .Select(p => Path.GetFileNameWithoutExtension(p))
            .Where(IsValidName)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public bool Delete(string name)
    {
        if (!Exists(name)) return false;
        File.Delete(MacroPath(name));
        if (string.Equals(CurrentName, name.Trim(), StringComparison.OrdinalIgnoreCase)) CurrentName = "";
        return true;
    }

    public bool Rename(string from, string to)
    {
        if (!Exists(from) || !IsValidName(to) || Exists(to)) return false;
        File.Move(MacroPath(from), MacroPath(to));
        if (string.Equals(CurrentName, from.Trim(), StringComparison.OrdinalIgnoreCase)) CurrentName = to.Trim();
        return true;
    }
}

/*
 * Captures the UI-control flags, wall and text heights and the active phase filter from
 * DraftingSettings into a profile that round-trips as indented camelCase JSON. WorkspaceStore
 * keeps one JSON file per sanitized name under a root folder, and a .current file records the name
 * last saved or loaded. Save and TryLoad update that name only after the profile file has been
 * written or read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Workspace = snapshot tên của các cài đặt *điều khiển giao diện* — Ortho/Polar/OSNAP/GRID + wall height/text height
/// và phase lọc hiển thị đang bật. <see cref="ApplyTo"/> chỉ đẩy lại các cờ giao diện và phase lọc vào
/// <see cref="DraftingSettings"/>.
/// </summary>
public sealed class WorkspaceProfile
{
    public bool OsnapEnabled { get; set; } = true;
    public OsnapMode OsnapModes { get; set; } = OsnapMode.Default;
    public bool Ortho { get; set; }
    public bool Polar { get; set; }
    public bool ShowGrid { get; set; } = true;
    public bool SnapToGrid { get; set; } = true;
    public double DefaultWallHeightMm { get; set; } = 3000;
    public double AnnotateTextHeightMm { get; set; } = 250;

    /// <summary>Phase lọc hiển thị đang bật tại thời điểm lưu. Rỗng = xem/chọn tất cả.</summary>
    public string ActivePhaseFilter { get; set; } = "";

    /// <summary>
    /// The heights come from the caller's arguments, not from settings, and a null phase filter is
    /// stored as an empty string.
    /// </summary>
    public static WorkspaceProfile FromSettings(DraftingSettings settings, double wallHeightMm, double annotateTextHeightMm)
        => new()
        {
            Ortho = settings.Ortho,
            Polar = settings.Polar,
            OsnapEnabled = settings.OsnapEnabled,
            OsnapModes = settings.OsnapModes,
            ShowGrid = settings.ShowGrid,
            SnapToGrid = settings.SnapToGrid,
            DefaultWallHeightMm = wallHeightMm,
            AnnotateTextHeightMm = annotateTextHeightMm,
            ActivePhaseFilter = settings.ActivePhaseFilter ?? "",
        };

    /// <summary>
    /// Wall and text heights are not written here. The phase filter is applied through
    /// PhaseSelectionFilter.ApplyTo rather than by direct assignment.
    /// </summary>
    public void ApplyTo(DraftingSettings settings)
    {
        settings.Ortho = Ortho;
        settings.Polar = Polar;
        settings.OsnapEnabled = OsnapEnabled;
        settings.OsnapModes = OsnapModes;
        settings.ShowGrid = ShowGrid;
        settings.SnapToGrid = SnapToGrid;
        PhaseSelectionFilter.ApplyTo(settings, ActivePhaseFilter);
    }

    /// <summary>
    /// ToJson and FromJson share these options, so property names and enum values use the same
    /// camelCase form in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// JSON that is the literal null deserializes to null and is turned into this exception.
    /// </summary>
    public static WorkspaceProfile FromJson(string json) => JsonSerializer.Deserialize<WorkspaceProfile>(json, JsonOptions)
        ?? throw new InvalidOperationException("Workspace profile JSON không hợp lệ.");
}

/// <summary>
/// Lưu/đọc workspace theo tên tại <c>%AppData%\ZalleTia\workspaces\&lt;name&gt;.json</c>. File <c>.current</c>
/// giữ tên workspace được lưu hoặc nạp gần nhất.
/// </summary>
public sealed class WorkspaceStore
{
    public string RootDirectory { get; }

    public WorkspaceStore(string? rootDirectory = null)
    {
        RootDirectory = rootDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZalleTia",
            "workspaces");
    }

    private string CurrentNamePath => Path.Combine(RootDirectory, ".current");

    /// <summary>
    /// A missing .current file reads as an empty name. The setter creates the root folder first, so
    /// it works on a fresh install.
    /// </summary>
    public string CurrentName
    {
        get
        {
            var p = CurrentNamePath;
            if (!File.Exists(p)) return "";
            return File.ReadAllText(p).Trim();
        }
        set
        {
            Directory.CreateDirectory(RootDirectory);
            File.WriteAllText(CurrentNamePath, value.Trim());
        }
    }

    /// <summary>
    /// Names that sanitize to the same string share one file. For example, "a/b" and "a_b" both map
    /// to "a_b.json".
    /// </summary>
    public string ProfilePath(string name) => Path.Combine(RootDirectory, SanitizeFileName(name) + ".json");

    public void Save(string name, WorkspaceProfile profile)
    {
        // The trimmed name is used both for the file path and for CurrentName, so stray spaces
        // cannot create a separate profile.
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Workspace name is required.", nameof(name));
        Directory.CreateDirectory(RootDirectory);
        File.WriteAllText(ProfilePath(name), profile.ToJson());
        CurrentName = name;
    }

    public bool TryLoad(string name, out WorkspaceProfile? profile)
    {
        // A blank name or a missing file returns false and leaves CurrentName unchanged. If
        // FromJson throws, CurrentName is also left as it was.
        profile = null;
        name = name.Trim();
        if (name.Length == 0) return false;
        var path = ProfilePath(name);
        if (!File.Exists(path)) return false;
        profile = WorkspaceProfile.FromJson(File.ReadAllText(path));
        CurrentName = name;
        return true;
    }

    public IReadOnlyList<string> ListNames()
    {
        if (!Directory.Exists(RootDirectory)) return Array.Empty<string>();
        // The names returned are file stems, which means they are sanitized names rather than the
        // names originally typed. The .current file does not match *.json, so it is never listed.
        return Directory.EnumerateFiles(RootDirectory, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(n => !string.IsNullOrEmpty(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)!
            .ToList()!;
    }

    public static string SanitizeFileName(string name)
    {
        // Each invalid character becomes '_', so only a blank or whitespace-only name falls back
        // to "workspace".
        var chars = name.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            chars = chars.Replace(c, '_');
        return chars.Length == 0 ? "workspace" : chars;
    }
}

using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using System;
using System.IO;
using System.Linq;

namespace GalbeLix.IO;

/// <summary>
/// Lưu/đọc dự án dạng THƯ MỤC: file chính <c>.zalletia.json</c>, thư mục
/// <c>constructs/</c> chứa sidecar JSON của từng tầng, thư mục <c>sheets/</c>
/// và một README.
/// </summary>
public sealed class ProjectFolderStore
{
    private readonly ProjectJsonStore _json = new();

    public void SaveProjectFolder(ProjectDocument doc, StyleLibrary styles, string folder)
    {
        _ = Directory.CreateDirectory(folder);
        var constructsDir = Path.Combine(folder, "constructs");
        _ = Directory.CreateDirectory(constructsDir);
        _ = Directory.CreateDirectory(Path.Combine(folder, "sheets"));

        // Characters invalid in a file name are replaced by "_"; any other name is kept as it is.
        var projectPath = Path.Combine(folder, string.Join("_", doc.Name.Split(Path.GetInvalidFileNameChars())) + ".zalletia.json");
        _json.Save(doc, styles, projectPath);

        foreach (var level in doc.Levels)
        {
            // Only the first construct on each level is written; a level without one gets no
            // sidecar.
            var construct = doc.Constructs.FirstOrDefault(c => c.LevelId == level.Id);
            if (construct is null)
            {
                continue;
            }
            // Two level names that sanitize to the same string share one file, and the later level
            // overwrites the earlier.
            var file = Path.Combine(constructsDir, Sanitize(level.Name) + ".construct.json");
            _json.SaveConstructSidecar(construct, level, file);
        }

        File.WriteAllText(Path.Combine(folder, "README.txt"),
            "ZalleTia project folder\n" +
            "Open the .zalletia.json file in ZalleTia.\n" +
            $"Version={doc.Version}\n" +
            "constructs/ — per-level construct JSON sidecars\n" +
            "sheets/ — exported SVG plot sheets\n");

        // Đường dẫn file chính của dự án.
        doc.FilePath = projectPath;
    }

    public (ProjectDocument Document, StyleLibrary Styles) LoadProjectFolder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException($"Project folder not found: {folder}");
        }
        var projectPath = FindProjectJson(folder);
        var (doc, styles) = _json.Load(projectPath);

        var constructsDir = Path.Combine(folder, "constructs");
        if (Directory.Exists(constructsDir))
        {
            ReconcileConstructSidecars(doc, constructsDir);
        }

        doc.FilePath = projectPath;
        return (doc, styles);
    }

    private static string FindProjectJson(string folder)
    {
        var candidates = Directory.GetFiles(folder, "*.zalletia.json");
        if (candidates.Length == 0)
        {
            throw new FileNotFoundException("No .zalletia.json file in project folder.", folder);
        }
        // The most recently written project file wins, and the file name breaks ties, so the
        // choice is repeatable when the folder holds more than one project file.
        return candidates.OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                         .ThenBy(Path.GetFileName).First();
    }

    /// <summary>
    /// Gán nội dung sidecar của từng tầng vào construct tương ứng: tìm theo
    /// Construct.Id trước, không có thì theo tầng.
    /// </summary>
    private void ReconcileConstructSidecars(ProjectDocument doc, string constructsDir)
    {
        foreach (var level in doc.Levels)
        {
            var safe = Sanitize(level.Name);
            var path = Path.Combine(constructsDir, safe + ".construct.json");
            if (!File.Exists(path))
            {
                continue;
            }
            var sidecar = _json.LoadConstructSidecar(path);
            // The LevelId check ensures a sidecar that lands on this name through sanitizing is
            // not applied to the wrong level.
            if (sidecar.LevelId != level.Id)
            {
                continue; // sidecar của tầng khác — bỏ qua
            }

            // The construct Id wins over the level, so a construct moved to another level still
            // gets its own content back.
            var target = doc.Constructs.FirstOrDefault(c => c.Id == sidecar.Id)
                      ?? doc.Constructs.FirstOrDefault(c => c.LevelId == level.Id);
            if (target is null)
            {
                continue;
            }
            target.Entities = sidecar.Entities;
            target.Name = sidecar.Name;
        }
    }

    private static string Sanitize(string name)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var ghep = string.Join("_", name.Split(invalid));
        // Runs of whitespace collapse to a single "_" and leading or trailing whitespace is
        // dropped: "Tang  1 " becomes "Tang_1".
        return string.Join("_", ghep.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}

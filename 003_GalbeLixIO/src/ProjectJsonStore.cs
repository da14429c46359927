using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GalbeLix.IO;

/// <summary>
/// Lưu/đọc .zalletia.json = ProjectDocument + entity + StyleLibrary.
/// </summary>
public sealed class ProjectJsonStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        IncludeFields = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { KhoiTinhGhiNhuCu },
        },
        Converters =
        {
            new JsonStringEnumConverter(),
            new EntityJsonConverter(),
            new Vec2JsonConverter(),
        },
    };

    /// <summary>
    /// Với <see cref="BlockDefinition"/>: bỏ laKhoiDong khỏi JSON; basePoint chỉ
    /// ghi khi khác gốc toạ độ; tenKhoiGoc chỉ ghi khi không rỗng;
    /// parameters/actions/visibilityStates chỉ ghi khi có phần tử.
    /// </summary>
    private static void KhoiTinhGhiNhuCu(JsonTypeInfo info)
    {
        if (info.Type != typeof(BlockDefinition))
        {
            return;
        }

        foreach (var prop in info.Properties.ToList())
        {
            // Property names here are already camelCase under the naming policy, and the
            // comparison also ignores case.
            if (prop.Name.Equals("laKhoiDong", StringComparison.OrdinalIgnoreCase))
            {
                info.Properties.Remove(prop);
            }
            else if (prop.Name.Equals("basePoint", StringComparison.OrdinalIgnoreCase))
            {
                // A base point at (0,0) is left out of the file, so readers must treat a missing
                // basePoint as the origin.
                prop.ShouldSerialize = (_, giaTri) => giaTri is Vec2 diem && (diem.X != 0 || diem.Y != 0);
            }
            else if (prop.Name.Equals("tenKhoiGoc", StringComparison.OrdinalIgnoreCase))
            {
                prop.ShouldSerialize = (_, giaTri) => giaTri is string chuoi && chuoi.Length > 0;
            }
            else if (prop.Name.Equals("parameters", StringComparison.OrdinalIgnoreCase)
                  || prop.Name.Equals("actions", StringComparison.OrdinalIgnoreCase)
                  || prop.Name.Equals("visibilityStates", StringComparison.OrdinalIgnoreCase))
            {
                prop.ShouldSerialize = (_, giaTri) => giaTri is System.Collections.ICollection tap && tap.Count > 0;
            }
        }
    }

    /// <summary>
    /// Lưu file dự án qua <see cref="AtomicFile"/>: ghi tạm → thay thế.
    /// </summary>
    public void Save(ProjectDocument doc, StyleLibrary styles, string path,
                     double? defaultWallHeightMm = null)
    {
        // CreatedUtc is set only on the first save and kept after that.
        doc.ModifiedUtc = DateTime.UtcNow;
        doc.CreatedUtc ??= doc.ModifiedUtc;
        // Chiều cao mặc định của bản vẽ: chốt vào mọi tầng chưa có chiều cao.
        var defaultH = LevelHeights.DrawingDefaultMm(defaultWallHeightMm ?? 3000d);
        // Levels without a height are given the default here, so the saved file and the document
        // in memory both carry explicit heights.
        LevelHeights.Freeze(doc.Levels, defaultH);
        var dto = ProjectDto.From(doc, styles, defaultH);
        var json = JsonSerializer.Serialize(dto, Options);
        AtomicFile.WriteAllText(path, json);
        doc.FilePath = path;
    }

    /// <summary>
    /// Nạp Document và StyleLibrary từ file, có giải XREF.
    /// </summary>
    public (ProjectDocument Document, StyleLibrary Styles) Load(string path)
        => Load(path, resolveXrefs: true);

    /// <summary>
    /// Nạp Document và StyleLibrary từ file; <paramref name="resolveXrefs"/> cho biết
    /// có giải các tham chiếu ngoài hay không.
    /// </summary>
    public (ProjectDocument Document, StyleLibrary Styles) Load(string path, bool resolveXrefs)
    {
        var json = File.ReadAllText(path);
        var dto = JsonSerializer.Deserialize<ProjectDto>(json, Options)
                  ?? throw new InvalidDataException("File project không hợp lệ.");
        var loaded = dto.ToDocument();
        loaded.Document.FilePath = path;
        if (resolveXrefs)
        {
            // Install runs before LoadAll so the resolver is registered even on the first project
            // load.
            XrefLoader.Install();
            GalbeLix.Core.Entities.XrefResolver.LoadAll(loaded.Document);
        }
        return loaded;
    }

    /// <summary>
    /// Lưu <b>construct JSON sidecar</b> của một tầng.
    /// </summary>
    public void SaveConstructSidecar(Construct construct, Level level, string path)
    {
        var json = JsonSerializer.Serialize(ConstructSidecarDto.From(construct, level), Options);
        AtomicFile.WriteAllText(path, json);
    }

    /// <summary>
    /// Đọc một construct sidecar.
    /// </summary>
    public ConstructSidecarDto LoadConstructSidecar(string path)
    {
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<ConstructSidecarDto>(json, Options)
               ?? throw new InvalidDataException("Construct sidecar không hợp lệ.");
    }
}

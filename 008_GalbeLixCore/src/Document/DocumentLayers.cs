using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>Helper thao tác với Layer/Level trên ProjectDocument.</summary>
public static class DocumentLayers
{
    /// <summary>Layer tối thiểu không bao giờ xoá.</summary>
    public static readonly HashSet<string> ProtectedLayerNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "0", "WALL", "DOOR"
    };

    /// <summary>Set các LayerId đang được sử dụng bởi entity TRONG DỰ ÁN hoặc BÊN TRONG định nghĩa BLOCK (trừ các block được loại ra).</summary>
    public static HashSet<Guid> CollectUsedLayerIds(ProjectDocument doc, IEnumerable<string>? excludingBlockNames = null)
    {
        var excluding = excludingBlockNames != null
            ? excludingBlockNames.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var used = new HashSet<Guid>();
        foreach (var e in DocumentBlocks.AllEntities(doc))
        {
            // Guid.Empty means the entity has no layer, so it must never mark a real layer as
            // used.
            if (e.LayerId != Guid.Empty) used.Add(e.LayerId);
        }

        foreach (var (name, def) in doc.Blocks)
        {
            // Excluded blocks are skipped so that layers used only inside blocks about to be
            // purged can be purged in the same pass.
            if (excluding.Contains(name)) continue;
            foreach (var e in def.Entities)
            {
                if (e.LayerId != Guid.Empty) used.Add(e.LayerId);
            }
        }
        return used;
    }

    public static List<Layer> FindUnusedLayers(ProjectDocument doc, IEnumerable<string>? excludingBlockNames = null)
    {
        var used = CollectUsedLayerIds(doc, excludingBlockNames);
        return doc.Layers
            .Where(l => !ProtectedLayerNames.Contains(l.Name))
            // Lớp phụ thuộc của tham chiếu không phải lớp do người dùng tạo.
            .Where(l => !LopThamChieu.LaLopPhuThuoc(l))
            .Where(l => !used.Contains(l.Id))
            .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

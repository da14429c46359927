/*
 * Renames block definitions and layers in a ProjectDocument, checking the names first and
 * reporting failure through a false result and an error message. A block rename moves the same
 * definition object to its new dictionary key, then rewrites every place that names it:
 * CadBlockReference.BlockName and IHinhTuKhoi.KhoiKyHieu, in construct entities and inside block
 * definitions. A layer rename changes only the Layer's Name and then the name copies held by layer
 * states. All name comparisons ignore case.
 */
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>Helper đổi tên Block/Layer an toàn.</summary>
public static class DocumentRename
{
    public static bool TryRenameBlock(ProjectDocument doc, string oldName, string newName, out string error)
    {
        // The out error is set on every path, and the trimmed names are the ones that get checked
        // and stored.
        error = "";
        oldName = oldName.Trim();
        newName = newName.Trim();

        if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
        {
            error = "Tên block cũ/mới không được rỗng.";
            return false;
        }

        // Because case is ignored, a rename that only changes letter case, such as "door" to
        // "Door", is rejected here.
        if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
        {
            error = "Tên mới trùng tên cũ.";
            return false;
        }

        if (!doc.Blocks.TryGetValue(oldName, out var def))
        {
            error = $"Không thấy block '{oldName}'.";
            return false;
        }

        if (doc.Blocks.ContainsKey(newName))
        {
            error = $"Block '{newName}' đã tồn tại.";
            return false;
        }

        // Tìm key đúng như đang lưu (giữ nguyên chữ hoa/thường)
        var key = doc.Blocks.Keys.First(k => string.Equals(k, oldName, StringComparison.OrdinalIgnoreCase));
        // The stored key may differ in case from oldName, so it is removed by its stored spelling.
        // The same definition, with its entities, goes back in under newName before any references
        // are updated.
        def.Name = newName;
        doc.Blocks.Remove(key);
        doc.Blocks[newName] = def;

        // Update references trong toàn dự án + bên trong định nghĩa block khác
        UpdateBlockReferences(doc, oldName, newName);
        return true;
    }

    public static bool TryRenameLayer(ProjectDocument doc, string oldName, string newName, out string error)
    {
        error = "";
        oldName = oldName.Trim();
        newName = newName.Trim();

        if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
        {
            error = "Tên layer cũ/mới không được rỗng.";
            return false;
        }

        if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
        {
            error = "Tên mới trùng tên cũ.";
            return false;
        }

        // Only layer "0" is refused by name at this point.
        if (string.Equals(oldName, "0", StringComparison.OrdinalIgnoreCase))
        {
            error = "Không thể đổi tên layer 0.";
            return false;
        }

        var layer = doc.Layers.FirstOrDefault(l => string.Equals(l.Name, oldName, StringComparison.OrdinalIgnoreCase));
        if (layer is null)
        {
            error = $"Không thấy layer '{oldName}'.";
            return false;
        }

        // The layer itself is excluded by Id, so a match here means a different layer already uses
        // newName.
        if (doc.Layers.Any(l => l.Id != layer.Id && string.Equals(l.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            error = $"Layer '{newName}' đã tồn tại.";
            return false;
        }

        // Entities point at layers by LayerId, so changing the name alone renames the layer for
        // every entity on it.
        layer.Name = newName;

        // LayerStates giữ bản chụp tên layer. Sync lại ngay để
        // FindStateMismatches không báo giả.
        UpdateLayerStateNames(doc, layer.Id, newName);

        return true;
    }

    /// <summary>Sync CadBlockReference.BlockName khi đổi tên block — cả trong dự án lẫn bên trong định nghĩa block.</summary>
    public static void UpdateBlockReferences(ProjectDocument doc, string oldName, string newName)
    {
        // Matching ignores case, so references written "door" and "DOOR" both move to newName.
        foreach (var r in DocumentBlocks.AllEntities(doc).OfType<CadBlockReference>())
        {
            if (string.Equals(r.BlockName, oldName, StringComparison.OrdinalIgnoreCase))
                r.BlockName = newName;
        }
        foreach (var def in doc.Blocks.Values)
        {
            foreach (var r in def.Entities.OfType<CadBlockReference>())
            {
                if (string.Equals(r.BlockName, oldName, StringComparison.OrdinalIgnoreCase))
                    r.BlockName = newName;
            }
        }
        // Vật kiểu khối: tên khối còn nằm ở tham chiếu trên vật
        // (<see cref="IHinhTuKhoi.KhoiKyHieu"/>, tra khi vẽ) — đổi theo luôn.
        foreach (var entity in DocumentBlocks.AllEntities(doc)
                                              .Concat(doc.Blocks.Values.SelectMany(b => b.Entities)))
        {
            if (entity is IHinhTuKhoi h
                && string.Equals(h.KhoiKyHieu, oldName, StringComparison.OrdinalIgnoreCase))
                h.KhoiKyHieu = newName;
        }
    }

    public static void UpdateLayerStateNames(ProjectDocument doc, Guid layerId, string newName)
    {
        // Each state entry carrying this layer's Id takes the new name, and states without that
        // layer are left as they are.
        foreach (var state in doc.LayerStates.States.Values)
            foreach (var entry in state.Layers.Where(e => e.LayerId == layerId))
                entry.LayerName = newName;
    }
}

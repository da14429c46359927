using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// Nối IFC vào bản vẽ đang mở (<c>IFCIN</c>). <see cref="Merge"/> đưa từng tầng IFC
/// vào dưới đúng tiêu đề: một tầng IFC đã có trong bản vẽ thì đồ vật của nó được
/// dồn vào tầng đó; tầng còn thiếu mới được tạo; tên thì giữ nguyên.
/// </summary>
public static class IfcImportBridge
{
    /// <summary>Nhập IFC với tuỳ chọn mặc định rồi báo tóm tắt.</summary>
    public static string Import(ProjectDocument doc, string path, UndoStack? undo)
    {
        // Reads with default options, so styles and materials come in only if the options type
        // turns that on by default.
        var result = Read(doc, path, new IfcImportOptions(), undo);
        var model = result.Model;
        var parts = new List<string>();
        Add(parts, model.Count<AecWall>(), "tường");
        Add(parts, model.Count<AecDoor>(), "cửa đi");
        Add(parts, model.Count<AecWindow>(), "cửa sổ");
        Add(parts, model.Count<AecOpening>(), "ô mở");
        Add(parts, model.Count<AecSlab>(), "sàn");
        // Slab openings sit inside each slab rather than as separate entities, so they are summed
        // from each slab's Openings list instead of counted by type.
        Add(parts, model.AllEntities.OfType<AecSlab>().Sum(s => s.Openings.Count), "lỗ sàn");
        Add(parts, model.Count<AecSpace>(), "phòng");
        Add(parts, model.Count<AecColumn>(), "cột");
        Add(parts, model.Count<AecBeam>(), "dầm");
        Add(parts, model.Count<AecAxisGrid>(), "lưới trục");
        var text = $"IFCIN: đã nhập {model.SchemaName} từ {path} — {result.EntityCount} đối tượng "
                 + $"trên {result.NewLevels + result.MergedLevels} tầng"
                 + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "")
                 + $"; đơn vị tệp ×{FormatScale(model.LengthToMm)} ra mm.";
        // Duplicates are counted but still added, so the warning is the only signal that a
        // re-import stacked a second copy.
        if (result.DuplicateIds > 0)
            text += $" ⚠ {result.DuplicateIds} đối tượng trùng mã định danh với vật đã có "
                  + "trong bản vẽ — nhập lại cùng một tệp là có hai bộ chồng nhau.";
        if (model.Warnings.Count > 0) text += " " + Summarise(model.Warnings, "⚠");
        if (model.Losses.Count > 0) text += " " + Summarise(model.Losses, "ℹ mất:");
        return text;
    }

    /// <summary>
    /// Đọc tệp IFC, đưa từng tầng vào đúng tiêu đề rồi ghi undo (một bước cho cả
    /// tệp).
    /// </summary>
    public static IfcImportResult Read(ProjectDocument doc, string path, IfcImportOptions options, UndoStack? undo)
        => Merge(doc, IfcImporter.Read(File.ReadAllText(path, new System.Text.UTF8Encoding(false)), options),
            options, undo);

    /// <summary>Gắn <paramref name="model"/> vào <paramref name="doc"/> theo các tuỳ chọn đã cho.</summary>
    public static IfcImportResult Merge(ProjectDocument doc, IfcImportModel model, IfcImportOptions options, UndoStack? undo)
    {
        // Mã định danh đã có trong bản vẽ — nhập hai lần cùng một tệp thì cả hai bộ
        // đều cầm cùng mã.
        var existing = doc.Constructs.SelectMany(c => c.Entities).Select(e => e.Id).ToHashSet();
        // Counts entities whose Id was already in the drawing or earlier in this same file,
        // because existing grows as entities are added.
        var duplicates = 0;

        var addedLevels = new List<Level>();
        var addedConstructs = new List<Construct>();
        var addedBatches = new List<(Construct Construct, List<Entity> Entities)>();
        // Layers created during the import are assumed to be appended at the end, so undo trims
        // everything past this count.
        var layersBefore = doc.Layers.Count;
        var merged = 0;
        var merges = 0;

        // Levels that become new count toward merged, and levels folded into an existing one count
        // toward merges; the result passes them in that order.
        foreach (var storey in model.Storeys)
        {
            // Tệp đa tầng: tầng rỗng thì bỏ — tệp một tầng giữ nguyên tầng dù cũng rỗng.
            if (storey.Entities.Count == 0 && model.Storeys.Count > 1) continue;
            // Tầng này đã có trong bản vẽ thì dồn vào đó, không tạo trùng.
            var target = doc.Levels.FirstOrDefault(l => l.Id == storey.Level.Id);
            Construct construct;
            if (target is null)
            {
                // The level object from the file is adopted as is, so redo can add the same
                // instance back.
                target = storey.Level;
                construct = new Construct { Name = "Construct_" + target.Name, LevelId = target.Id };
                target.ConstructId = construct.Id;
                doc.Levels.Add(target);
                doc.Constructs.Add(construct);
                addedLevels.Add(target);
                addedConstructs.Add(construct);
                merged++;
            }
            else
            {
                // An existing level whose construct is missing gets one through NewConstructFor,
                // which records it so undo removes it too.
                merges++;
                // Tầng có sẵn mà chưa có phòng — gắn phòng mới.
                construct = doc.Constructs.FirstOrDefault(c => c.LevelId == target.Id)
                            ?? NewConstructFor(doc, target, addedConstructs);
            }

            var batch = new List<Entity>(storey.Entities.Count);
            foreach (var entity in storey.Entities)
            {
                // Entities are moved onto the target level's Id, which equals the file level's Id,
                // since matching is by Id and names are left unchanged.
                entity.LevelId = target.Id;
                entity.LayerId = doc.GetOrCreateLayer(LayerNameFor(entity)).Id;
                if (!existing.Add(entity.Id)) duplicates++;
                batch.Add(entity);
            }
            // Entities are restored directly without their own undo entries; the single IFCIN
            // entry below covers them.
            doc.RestoreEntities(construct, batch);
            addedBatches.Add((construct, batch));
        }
        // The active level is captured after storeys are merged but before the fallback below, so
        // undo restores the level that was active before the fallback.
        var activeBefore = doc.ActiveLevelId;
        // After a first import into an empty drawing nothing is active, so the first level is
        // selected.
        if (doc.ActiveConstruct is null && doc.Levels.Count > 0)
            doc.SetActiveLevel(doc.Levels[0].Id);

        var addedStyles = options.ImportStyles
            ? MergeStyles(model)
            : (new List<WallStyle>(), new List<MaterialDefinition>());
        var entityCount = addedBatches.Sum(b => b.Entities.Count);
        var addedLayers = doc.Layers.Skip(layersBefore).ToList();

        // Undo runs in reverse order of creation, entities first, then constructs, then levels, so
        // nothing is left pointing at a removed container. Redo rebuilds them in forward order.
        undo?.Push(new LambdaUndo("IFCIN", () =>
        {
            foreach (var (construct, batch) in addedBatches) doc.RemoveEntitiesFrom(construct, batch);
            foreach (var construct in addedConstructs) doc.Constructs.Remove(construct);
            foreach (var level in addedLevels) doc.Levels.Remove(level);
            while (doc.Layers.Count > layersBefore) doc.Layers.RemoveAt(doc.Layers.Count - 1);
            foreach (var style in addedStyles.Item1)
                Aec.Commands.AecCommandBootstrap.Styles.Walls.Remove(style);
            foreach (var material in addedStyles.Item2)
                Aec.Commands.AecCommandBootstrap.Styles.Materials.Items.Remove(material);
            doc.SetActiveLevel(activeBefore);
            doc.InvalidateSpatialIndex();
        },
        () =>
        {
            foreach (var layer in addedLayers) doc.Layers.Add(layer);
            foreach (var level in addedLevels) doc.Levels.Add(level);
            foreach (var construct in addedConstructs) doc.Constructs.Add(construct);
            foreach (var (construct, batch) in addedBatches) doc.RestoreEntities(construct, batch);
            foreach (var style in addedStyles.Item1)
                Aec.Commands.AecCommandBootstrap.Styles.Walls.Add(style);
            foreach (var material in addedStyles.Item2)
                Aec.Commands.AecCommandBootstrap.Styles.Materials.Items.Add(material);
            // Redo does not keep the level that was active when it was undone; it selects the
            // first level only if nothing is active.
            if (doc.ActiveConstruct is null && doc.Levels.Count > 0)
                doc.SetActiveLevel(doc.Levels[0].Id);
            doc.InvalidateSpatialIndex();
        }));
        return new IfcImportResult(model, merged, merges, entityCount, duplicates);
    }

    private static Construct NewConstructFor(ProjectDocument doc, Level level, List<Construct> added)
    {
        var construct = new Construct { Name = "Construct_" + level.Name, LevelId = level.Id };
        level.ConstructId = construct.Id;
        doc.Constructs.Add(construct);
        added.Add(construct);
        return construct;
    }

    /// <summary>
    /// Đưa vật liệu và kiểu tường từ tệp IFC vào thư viện — chỉ thêm cái chưa có, giữ
    /// nguyên cái đã có; trả về cái vừa thêm để hoàn tác xoá chính nó.
    /// </summary>
    private static (List<WallStyle>, List<MaterialDefinition>) MergeStyles(IfcImportModel model)
    {
        var styles = Aec.Commands.AecCommandBootstrap.Styles;
        var addedWalls = new List<WallStyle>();
        var addedMaterials = new List<MaterialDefinition>();
        foreach (var material in model.Materials)
        {
            // Materials are matched by name only; if the library already has a material with that
            // name, the file's version is dropped and the library's is kept.
            if (styles.Materials.Find(material.Name) is not null) continue;
            // Only materials that AddIfMissing actually added are recorded, so undo never removes
            // one that was already in the library.
            if (styles.Materials.AddIfMissing(material)) addedMaterials.Add(material);
        }
        foreach (var wall in model.WallStyles)
        {
            // Wall styles are also matched by name, so the first entry with a given name wins and
            // later ones are skipped.
            if (styles.FindWall(wall.Name) is not null) continue;
            styles.Walls.Add(wall);
            addedWalls.Add(wall);
        }
        return (addedWalls, addedMaterials);
    }

    /// <summary>
    /// Every type without its own case, including slabs, columns, beams and grids, falls back to
    /// the WALL layer.
    /// </summary>
    private static string LayerNameFor(Entity entity) => entity switch
    {
        Aec.Entities.AecDoor => "DOOR",
        Aec.Entities.AecWindow => "WINDOW",
        Aec.Entities.AecOpening => "OPENING",
        Aec.Entities.AecSpace => "SPACE",
        _ => "WALL",
    };

    private static void Add(List<string> parts, int count, string noun)
    {
        if (count > 0) parts.Add($"{count} {noun}");
    }

    /// <summary>
    /// The invariant culture keeps the decimal point as "." whatever the locale; for example 0.001
    /// prints "0.001" and 25.4 prints "25.4".
    /// </summary>
    private static string FormatScale(double scale) => scale.ToString("0.####", CultureInfo.InvariantCulture);

    private static string Summarise(IReadOnlyList<string> lines, string mark)
    {
        // At most three lines are shown; with 5 warnings the text gives three and then "(…và 2 mục
        // nữa)".
        var shown = string.Join(" ", lines.Take(3).Select(w => mark + " " + w));
        return lines.Count > 3 ? shown + $" (…và {lines.Count - 3} mục nữa)" : shown;
    }
}

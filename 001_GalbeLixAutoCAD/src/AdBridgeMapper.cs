/*
 * Turns a project document or an AEC side-car into an ordered list of AdCreateIntent records, each
 * holding a native command alias, the source entity id and a keyed property bag of coordinates,
 * sizes, style and level. The three public entry points differ only in which entities and which
 * level table they gather. All of them pass into MapEntities, which emits intents type by type in
 * a fixed order: walls, columns, beams, doors, windows, openings, spaces, roofs, stairs, curtain
 * walls, railings. Each entity's level goes through ResolveLevel, and every door, window and
 * opening must name a wall in the same input. Entities of any other type produce no intent, and no
 * state is kept between calls.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.IO.Dwg;

namespace GalbeLix.AutoCAD;

/// <summary>
/// Maps <see cref="ProjectDocument"/> / <see cref="AecSideCar"/> → native AD* intents.
/// Walls first, then hosted openings. Explicit native only.
/// </summary>
public static class AdBridgeMapper
{
    /// <summary>
    /// Gathers the entities of every construct, not just the active one. ToDictionary throws if two
    /// levels share an Id, and a missing active level makes the default level name the empty
    /// string.
    /// </summary>
    public static IReadOnlyList<AdCreateIntent> MapFromDocument(ProjectDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var all = doc.Constructs.SelectMany(c => c.Entities).ToList();
        var levelById = doc.Levels.ToDictionary(l => l.Id);
        return MapEntities(all, doc.ActiveLevelId, doc.ActiveLevel?.Name ?? "", levelById);
    }

    /// <summary>
    /// Same level handling as MapFromDocument, but only the active construct's entities are mapped.
    /// </summary>
    public static IReadOnlyList<AdCreateIntent> MapActiveConstruct(ProjectDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var levelById = doc.Levels.ToDictionary(l => l.Id);
        return MapEntities(doc.ActiveEntities.ToList(), doc.ActiveLevelId, doc.ActiveLevel?.Name ?? "", levelById);
    }

    /// <summary>
    /// A side-car supplies no level table, so null is passed and every entity falls back to the
    /// side-car's LevelId and LevelName in ResolveLevel.
    /// </summary>
    public static IReadOnlyList<AdCreateIntent> MapFromSideCar(AecSideCar sideCar)
    {
        ArgumentNullException.ThrowIfNull(sideCar);
        // Only walls, doors, windows, openings and spaces are collected here, so a side-car never
        // yields column, beam, roof, stair, curtain wall or railing intents.
        var all = new List<Entity>();
        all.AddRange(sideCar.Walls);
        all.AddRange(sideCar.Doors);
        all.AddRange(sideCar.Windows);
        all.AddRange(sideCar.Openings);
        all.AddRange(sideCar.Spaces);
        return MapEntities(all, sideCar.LevelId, sideCar.LevelName, null);
    }

    private static IReadOnlyList<AdCreateIntent> MapEntities(
        List<Entity> entities,
        Guid defaultLevelId,
        string defaultLevelName,
        IReadOnlyDictionary<Guid, Level>? levelById)
    {
        // Built from the whole input before any mapping, so a door can be checked against a wall
        // that comes after it in the list.
        var wallIds = entities.OfType<AecWall>().Select(w => w.Id).ToHashSet();
        var ops = new List<AdCreateIntent>(entities.Count);

        // Walls are emitted before every hosted item so a consumer walking the list in order can
        // resolve hostWallSourceId to an already created wall.
        foreach (var wall in entities.OfType<AecWall>())
        {
            var level = ResolveLevel(wall.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapWall(wall, level));
        }

        foreach (var c in entities.OfType<AecColumn>())
        {
            var level = ResolveLevel(c.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapColumn(c, level));
        }

        foreach (var b in entities.OfType<AecBeam>())
        {
            var level = ResolveLevel(b.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapBeam(b, level));
        }

        // EnsureHostWall throws on the first door with an unknown host, which aborts the whole
        // call; no partial list is returned.
        foreach (var door in entities.OfType<AecDoor>())
        {
            EnsureHostWall(door.HostWallId, wallIds, door.Id, "Door");
            var level = ResolveLevel(door.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapDoor(door, level));
        }

        foreach (var window in entities.OfType<AecWindow>())
        {
            EnsureHostWall(window.HostWallId, wallIds, window.Id, "Window");
            var level = ResolveLevel(window.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapWindow(window, level));
        }

        foreach (var opening in entities.OfType<AecOpening>())
        {
            EnsureHostWall(opening.HostWallId, wallIds, opening.Id, "Opening");
            var level = ResolveLevel(opening.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapOpening(opening, level));
        }

        foreach (var space in entities.OfType<AecSpace>())
        {
            var level = ResolveLevel(space.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapSpace(space, level));
        }

        foreach (var roof in entities.OfType<AecRoof>())
        {
            var level = ResolveLevel(roof.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapRoof(roof, level));
        }

        foreach (var stair in entities.OfType<AecStair>())
        {
            var level = ResolveLevel(stair.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapStair(stair, level));
        }

        foreach (var curtain in entities.OfType<AecCurtainWall>())
        {
            var level = ResolveLevel(curtain.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapCurtainWall(curtain, level));
        }

        foreach (var railing in entities.OfType<AecRailing>())
        {
            var level = ResolveLevel(railing.LevelId, defaultLevelId, defaultLevelName, levelById);
            ops.Add(MapRailing(railing, level));
        }

        // The count can be smaller than the input, because entities of unlisted types are skipped.
        return ops;
    }

    /// <summary>
    /// Three cases: an id found in the table returns that level's own id and name; an unknown
    /// non-empty id keeps the entity's id but pairs it with the default name; Guid.Empty takes both
    /// defaults. Example: the entity has level G1, the table lacks G1 and the default is (G0,
    /// "Ground"), so the result is (G1, "Ground").
    /// </summary>
    private static (Guid LevelId, string LevelName) ResolveLevel(
        Guid entityLevelId,
        Guid defaultLevelId,
        string defaultLevelName,
        IReadOnlyDictionary<Guid, Level>? levelById)
    {
        if (levelById != null && levelById.TryGetValue(entityLevelId, out var level))
            return (level.Id, level.Name);

        return entityLevelId != Guid.Empty
            ? (entityLevelId, defaultLevelName)
            : (defaultLevelId, defaultLevelName);
    }

    /// <summary>
    /// A host counts only if a wall with that id is in the same input list. An empty host id fails
    /// unless some wall itself has Guid.Empty as its id.
    /// </summary>
    private static void EnsureHostWall(Guid hostWallId, HashSet<Guid> wallIds, Guid entityId, string kind)
    {
        if (!wallIds.Contains(hostWallId))
            throw new InvalidOperationException(
                $"{kind} {entityId} references missing host wall {hostWallId}.");
    }

    /// <summary>
    /// These string keys form the property contract read downstream. Values are passed through as
    /// they are, with no unit conversion, and the level comes from ResolveLevel rather than from
    /// the wall.
    /// </summary>
    private static AdCreateIntent MapWall(AecWall wall, (Guid LevelId, string LevelName) level) =>
        new("ADWALL", wall.Id, new Dictionary<string, object?>
        {
            ["startX"] = wall.Start.X,
            ["startY"] = wall.Start.Y,
            ["endX"] = wall.End.X,
            ["endY"] = wall.End.Y,
            ["thickness"] = wall.Thickness,
            ["styleName"] = wall.StyleName,
            ["reversed"] = wall.Reversed,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    /// <summary>
    /// hostWallSourceId holds the source wall's Guid, not a native object id, so the consumer must
    /// map it to the wall it created.
    /// </summary>
    private static AdCreateIntent MapDoor(AecDoor door, (Guid LevelId, string LevelName) level) =>
        new("ADDOOR", door.Id, new Dictionary<string, object?>
        {
            ["hostWallSourceId"] = door.HostWallId,
            ["parameter"] = door.Parameter,
            ["width"] = door.Width,
            ["styleName"] = door.StyleName,
            ["swingLeft"] = door.SwingLeft,
            ["tag"] = door.Tag,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    private static AdCreateIntent MapWindow(AecWindow window, (Guid LevelId, string LevelName) level) =>
        new("ADWINDOW", window.Id, new Dictionary<string, object?>
        {
            ["hostWallSourceId"] = window.HostWallId,
            ["parameter"] = window.Parameter,
            ["width"] = window.Width,
            ["styleName"] = window.StyleName,
            ["tag"] = window.Tag,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    private static AdCreateIntent MapOpening(AecOpening opening, (Guid LevelId, string LevelName) level) =>
        new("ADOPENING", opening.Id, new Dictionary<string, object?>
        {
            ["hostWallSourceId"] = opening.HostWallId,
            ["parameter"] = opening.Parameter,
            ["width"] = opening.Width,
            ["styleName"] = opening.StyleName,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    private static AdCreateIntent MapColumn(AecColumn column, (Guid LevelId, string LevelName) level) =>
        new("ADCOLUMN", column.Id, new Dictionary<string, object?>
        {
            ["centerX"] = column.Center.X,
            ["centerY"] = column.Center.Y,
            ["width"] = column.Width,
            ["depth"] = column.Depth,
            ["heightMm"] = column.HeightMm,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    private static AdCreateIntent MapBeam(AecBeam beam, (Guid LevelId, string LevelName) level) =>
        new("ADBEAM", beam.Id, new Dictionary<string, object?>
        {
            ["startX"] = beam.Start.X,
            ["startY"] = beam.Start.Y,
            ["endX"] = beam.End.X,
            ["endY"] = beam.End.Y,
            ["width"] = beam.Width,
            ["heightMm"] = beam.HeightMm,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    /// <summary>
    /// The boundary is copied at mapping time into a list of two-element [X, Y] arrays, and any Z
    /// is dropped.
    /// </summary>
    private static AdCreateIntent MapSpace(AecSpace space, (Guid LevelId, string LevelName) level) =>
        new("ADSPACE", space.Id, new Dictionary<string, object?>
        {
            ["boundary"] = space.Boundary.Select(p => new[] { p.X, p.Y }).ToList(),
            ["spaceName"] = space.SpaceName,
            ["areaOverride"] = space.AreaOverride,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    private static AdCreateIntent MapRoof(AecRoof roof, (Guid LevelId, string LevelName) level) =>
        new("ADROOF", roof.Id, new Dictionary<string, object?>
        {
            ["boundary"] = roof.Boundary.Select(p => new[] { p.X, p.Y }).ToList(),
            ["slopePercent"] = roof.SlopePercent,
            ["eaveHeightMm"] = roof.EaveHeightMm,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    /// <summary>
    /// The run path uses the same [X, Y] array shape as the space and roof boundaries.
    /// </summary>
    private static AdCreateIntent MapStair(AecStair stair, (Guid LevelId, string LevelName) level) =>
        new("ADSTAIR", stair.Id, new Dictionary<string, object?>
        {
            ["run"] = stair.Run.Select(p => new[] { p.X, p.Y }).ToList(),
            ["riserCount"] = stair.RiserCount,
            ["width"] = stair.Width,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    private static AdCreateIntent MapCurtainWall(AecCurtainWall curtain, (Guid LevelId, string LevelName) level) =>
        new("ADCURTAIN", curtain.Id, new Dictionary<string, object?>
        {
            ["startX"] = curtain.Start.X,
            ["startY"] = curtain.Start.Y,
            ["endX"] = curtain.End.X,
            ["endY"] = curtain.End.Y,
            ["mullionSpacing"] = curtain.MullionSpacing,
            ["thickness"] = curtain.Thickness,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });

    /// <summary>
    /// The railing path is flattened the same way and is evaluated once, when the intent is built.
    /// </summary>
    private static AdCreateIntent MapRailing(AecRailing railing, (Guid LevelId, string LevelName) level) =>
        new("ADRAILING", railing.Id, new Dictionary<string, object?>
        {
            ["path"] = railing.Path.Select(p => new[] { p.X, p.Y }).ToList(),
            ["heightMm"] = railing.HeightMm,
            ["levelId"] = level.LevelId,
            ["levelName"] = level.LevelName,
        });
}
